using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

using Replay.ServiceHost.Contracts.Hosting;

using ServiceHost.InMemoryHosting.AsyncCachedExecution;

namespace WCFClientGenerator.Example
{
    [DataContract]
    public class Order
    {
        [DataMember]
        public string Id { get; set; }
    }

    /// <summary>
    /// The UriPrefix is resolved against the base Uri in the generated constructor, as the tests
    /// check for items/.
    /// </summary>
    [ManagementService(UriPrefix = "orders/")]
    public interface IOrders
    {
        [WebGet(UriTemplate = "customers/{customerId}/orders/{orderId}")]
        Order GetOrder(string customerId, string orderId);

        [WebInvoke(Method = "POST", UriTemplate = "orders")]
        Order AddOrder(Order order);

        [OneWay]
        [WebInvoke(Method = "POST", UriTemplate = "orders/{orderId}/touch")]
        void Touch(string orderId);

        [WebGet(UriTemplate = "orders/{orderId}/receipt")]
        void GetReceipt(string orderId, [ResponseStream] Stream receipt);

        [WebInvoke(Method = "PUT", UriTemplate = "orders/{orderId}/attachment")]
        void PutAttachment(string orderId, [RequestStream] Stream attachment);

        [AsyncCached]
        [WebGet(UriTemplate = "orders/summary")]
        Order GetSummary();
    }

    /// <summary>
    /// Writes OrdersMgmtClient.cs and IOrdersMgmtClient.cs for IOrders into the folder given as
    /// the first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The generators join the folder and the file name with no separator.
            var outputPath = args[0] + Path.DirectorySeparatorChar;

            // Mgmt and the contract name shape the output: IOrders loses its leading I, which
            // gives OrdersMgmtClient.
            var client = new ChildClientGenerator(typeof(IOrders), "Mgmt", outputPath, "IOrders");
            client.GenerateCode(typeof(IOrders), true);

            var clientInterface = new ChildClientInterfaceGenerator("Mgmt", outputPath, "IOrders");
            // This takes the class generator's compile unit, so it runs only after that
            // generator's GenerateCode.
            clientInterface.GenerateCode(typeof(IOrders), client.CodeCompileUnit, true);
        }
    }
}
