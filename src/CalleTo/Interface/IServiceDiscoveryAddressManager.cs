using System.Collections.Concurrent;
using CalleTo.Model;

namespace CalleTo.Interface
{
    /// <summary>
    /// Same registry operations as IAddressManager, plus a forced reload that bypasses the cached
    /// addresses.
    /// </summary>
    public interface IServiceDiscoveryAddressManager
    {

        /// <summary>
        /// Register new node for a service and its address  
        /// </summary>
        Task<BaseResponse> PublishAddress(AddressModel addressModel);

        /// <summary>
        /// Returns every service type with its node list, keyed by service type.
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
        /// Queries the API directly for one service type and returns its raw data model instead of
        /// a node list.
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

        /// <summary>
        /// Unlike GetAddressListValueTask, this does not return cached entries first; it fetches
        /// again and returns a Task, not a ValueTask.
        /// </summary>
        Task<ConcurrentDictionary<string, List<AddressModel>>> ForceGetAddressListValueTask();
    }
}
