/*
 * Carries a module name and an instance id, with attributes that fix their camel-case names for
 * both data-contract and Newtonsoft serialization, plus text and indented-JSON renderings.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Drarano.Core.ConfigLoader.Model
{
    [DataContract]
    public class RequestModel
    {
        /// <summary>
        /// With EmitDefaultValue = false, a data-contract serializer leaves the member out when it
        /// is null.
        /// </summary>
        [DataMember(Name = "moduleName", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "moduleName")]
        public string ModuleName
        {
            get;
            set;
        }

        [DataMember(Name = "instanceId", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "instanceId")]
        public string InstanceId
        {
            get;
            set;
        }

        /// <summary>
        /// Writes each property on its own indented line; a null value appears as an empty line
        /// after the label.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("class RequestModel {\n");
            stringBuilder.Append("  ModuleName: ").Append(ModuleName).Append("\n");
            stringBuilder.Append("  InstanceId: ").Append(InstanceId).Append("\n");
            stringBuilder.Append("}\n");
            return stringBuilder.ToString();
        }

        public string ToJson()
        {
            // Serializes through the attributes above, so the keys come out as "moduleName" and
            // "instanceId".
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
