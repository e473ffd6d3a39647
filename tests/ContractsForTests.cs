/*
 * Supplies the contracts for the generator tests, each shaped to reach one path. IItems covers the
 * URI prefix and placeholder binding, and IVariants covers the Start, Cached, one-way, stream and
 * AsyncCached forms. IBodies and INotCached cover the choice of a body parameter and the
 * withholding of cached variants. The last five interfaces each break one rule that the generator
 * refuses with an exception.
 */
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

using Replay.ServiceHost.Contracts.Hosting;

using ServiceHost.InMemoryHosting.AsyncCachedExecution;

namespace WCFClientGenerator.Tests
{
    [DataContract]
    public class Item
    {
    }

    public enum Color
    {
        Red
    }

    [ManagementService(UriPrefix = "items/")]
    public interface IItems
    {
        [WebGet(UriTemplate = "shops/{shop}/items/{id}")]
        Item Get(string shop, string id);

        /// <summary>
        /// The placeholder key names no parameter, so the tests expect it to be bound to id, which
        /// sits at the same position.
        /// </summary>
        [WebGet(UriTemplate = "items/{key}")]
        Item Find(string id);
    }

    public interface IVariants
    {
        [WebGet(UriTemplate = "things/{id}")]
        Item Get(string id);

        [WebInvoke(Method = "DELETE", UriTemplate = "things/{id}")]
        void Delete(string id);

        [OneWay]
        [WebInvoke(Method = "POST", UriTemplate = "things/{id}/ping")]
        void Ping(string id);

        [WebGet(UriTemplate = "things/{id}/file")]
        void Download(string id, [ResponseStream] Stream file);

        [WebInvoke(Method = "PUT", UriTemplate = "things/{id}/file")]
        void Upload(string id, [RequestStream] Stream file);

        [AsyncCached]
        [WebGet(UriTemplate = "summary")]
        Item Summary();
    }

    public interface IBodies
    {
        /// <summary>
        /// Item is a data contract, so it goes as the POST body while id fills the path.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "things/{id}")]
        Item Put(string id, Item item);

        [WebInvoke(Method = "POST", UriTemplate = "paint")]
        void Paint(Color color);

        /// <summary>
        /// Here text is the lone parameter and no placeholder binds it, so it is sent as the body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "notes")]
        Item Note(string text);

        [WebGet(UriTemplate = "notes/{text}")]
        Item Read(string text);
    }

    public interface INotCached
    {
        /// <summary>
        /// An enum parameter, like the data-contract query in Search, keeps the method from getting
        /// a Cached variant.
        /// </summary>
        [WebGet(UriTemplate = "colors")]
        Item ByColor(Color color);

        [WebGet(UriTemplate = "search")]
        Item Search(Item query);

        /// <summary>
        /// Even with only a string parameter, a WebInvoke gets no Cached variant.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "things/{id}")]
        Item Touch(string id);
    }

    public interface IOneWayReturnsValue
    {
        [OneWay]
        [WebInvoke(Method = "POST", UriTemplate = "send")]
        string Send();
    }

    public interface IOneWayStream
    {
        [OneWay]
        [WebInvoke(Method = "POST", UriTemplate = "send")]
        void Send([RequestStream] Stream body);
    }

    public interface IUnmarkedStream
    {
        [WebInvoke(Method = "POST", UriTemplate = "send")]
        void Send(Stream body);
    }

    public interface ITwoRequestStreams
    {
        [WebInvoke(Method = "POST", UriTemplate = "send")]
        void Send([RequestStream] Stream first, [RequestStream] Stream second);
    }

    public interface IUnboundParameter
    {
        /// <summary>
        /// extra matches no placeholder and is not a lone body candidate, so generation fails on an
        /// argument count mismatch.
        /// </summary>
        [WebGet(UriTemplate = "things/{id}")]
        Item Get(string id, string extra);
    }
}
