using System.Collections.Concurrent;
using CalleTo.Model;

namespace CalleTo.Interface
{
    /// <summary>
    /// Registry operations for service nodes, grouped per service type; the dictionary key is the
    /// service type and each list holds that type's nodes.
    /// </summary>
    public interface IAddressManager
    {

        /// <summary>
        /// Register new node for a service and its address  
        /// </summary>
        Task<BaseResponse> PublishAddress(AddressModel addressModel);

        /// <summary>
        /// Returns every service type with its nodes; the dictionary is concurrent so a scheduled
        /// refresh can update it while callers read it.
        /// </summary>
        Task<ConcurrentDictionary<string, List<AddressModel>>> GetAddressList();

        /// <summary>
        /// returns existing nodes for a particular service
        /// </summary>
        /// <param name="serviceType">Give the service type to get the list of services avaialble .</param>
        Task<List<AddressModel>> GetAddressList(string serviceType);

        /// <summary>
        /// Remove a particular node for a service using uniquekey parameter
        /// </summary>
        /// <param name="serviceType">Give the service type of the service you are trying to remove</param>
        /// <param name="uniquekey">Give the unqiue key of the service you are trying to remove</param>
        Task<BaseResponse> RemoveAddress(string serviceType, string uniquekey);


        /// <summary>
        /// Reads the nodes of one service type straight from the API, as opposed to the ValueTask
        /// variants, which first try the cached manager.
        /// </summary>
        Task<ServicesAddressDataModel> GetAddressListFromAPI(string serviceType);

        /// <summary>
        /// This method gets all the address of the services from AddressManager initialized in dependecy , if the AddressManager is empty, it gets it from API.
        /// </summary>
        ValueTask<ConcurrentDictionary<string, List<AddressModel>>> GetAddressListValueTask();

        /// <summary>
        /// This methods get the address of the service mentioned in AddressManager initialized in depedency, if the AddressManager is empty it gets it from the Api.
        /// </summary>
        /// <param name="serviceType">Give the service type as parameter to get its address.</param>
        ValueTask<List<AddressModel>> GetAddressListValueTask(string serviceType);
    }
}
