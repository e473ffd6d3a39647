/*
 * Runs the client generators against the test contracts and checks the generated text by substring
 * matching; the files are read back, never compiled. Each test gets its own random temp folder,
 * which the constructor creates and Dispose deletes with its contents, since xUnit disposes the
 * class after every test. GenerateClient writes the class file, and ClientText reads it back under
 * the name the generator uses. The interface test feeds the client's compile unit to the interface
 * generator, as Main does, and the refusal theory checks both the exception type and its exact
 * message.
 */
using System;
using System.IO;

using Xunit;

namespace WCFClientGenerator.Tests
{
    public class GeneratorTests : IDisposable
    {
        private const string Ns = "WCFClientGenerator.Tests.";

        /// <summary>
        /// This ends with a separator, so file names can be appended by plain concatenation, e.g.
        /// the folder followed by ItemsMgmtClient.cs.
        /// </summary>
        private readonly string _folder =
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;

        public GeneratorTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete removes the generated files as well; a non-recursive delete
            // throws on a non-empty folder.
            Directory.Delete(_folder, true);
        }

        private ChildClientGenerator GenerateClient(Type contract)
        {
            var client = new ChildClientGenerator(contract, "Mgmt", _folder, contract.Name);
            client.GenerateCode(contract, true);
            return client;
        }

        private string ClientText(Type contract)
        {
            GenerateClient(contract);
            // Substring(1) drops the leading I, so IItems is read from ItemsMgmtClient.cs; every
            // contract name here starts with I.
            return File.ReadAllText(_folder + contract.Name.Substring(1) + "MgmtClient.cs");
        }

        [Fact]
        public void ClientClassFileHoldsClassConstructorResetConnectionAndBoundMethods()
        {
            var text = ClientText(typeof(IItems));

            Assert.Contains("public class ItemsMgmtClient : ClientBase, IItemsMgmtClient", text);
            Assert.Contains(
                "internal ItemsMgmtClient(IClientAuthentication clientProxy, Uri uri, bool doInMemoryCalls, bool includeTimestampIntoRequest)",
                text);
            Assert.Contains("base(clientProxy, new Uri(uri, \"items/\"))", text);
            Assert.Contains("public void ResetConnection()", text);
            Assert.Contains("public " + Ns + "Item Get(string shop, string id)", text);
            Assert.Contains("parameters.Add(\"shop\", ParameterEncoder.Encode(shop));", text);
            Assert.Contains("parameters.Add(\"id\", ParameterEncoder.Encode(id));", text);
            // Each bound method branches on DoInMemoryCalls between an in-memory call named by
            // contract and method and an HTTP call on the bound template.
            Assert.Contains("if (DoInMemoryCalls)", text);
            Assert.Contains(
                "ExecuteInMemoryServiceCall<" + Ns + "Item>(\"" + Ns + "IItems\", \"Get\", parameterValues)", text);
            Assert.Contains(
                "ExecuteServiceCall<" + Ns + "Item>(template.BindByName(this.Uri, parameters), \"GET\")", text);

            // A placeholder that names no parameter is bound to the parameter at its position.
            Assert.Contains("parameters.Add(\"key\", ParameterEncoder.Encode(id));", text);
        }

        [Fact]
        public void ClientClassFileHoldsStartCachedOneWayAndStreamVariants()
        {
            var text = ClientText(typeof(IVariants));

            Assert.Contains("public Task<" + Ns + "Item> StartGet(string id)", text);
            Assert.Contains("public System.Threading.Tasks.Task StartDelete(string id)", text);
            Assert.Contains("public CachedResponse<" + Ns + "Item> CachedGet(string id, string knownETag)", text);
            Assert.Contains(
                "public Task<CachedResponse<" + Ns + "Item>> StartCachedGet(string id, string knownETag)",
                text);
            // The Cached forms pass the caller's knownETag as the last argument of the call.
            Assert.Contains("\"GET\", knownETag)", text);

            Assert.Contains("public void PingOneWay(string id)", text);
            Assert.Contains("ExecuteOneWayServiceCall(template.BindByName(this.Uri, parameters), \"POST\")", text);
            // A one-way method gets only its OneWay form, with no Start variant.
            Assert.DoesNotContain("StartPing", text);

            // The ResponseStream parameter leaves the signature and the stream becomes the return
            // value.
            Assert.Contains("public System.IO.Stream Download(string id)", text);
            Assert.Contains("return StreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"GET\")", text);

            // The RequestStream parameter is replaced by an HttpContent named content, which is
            // passed on with the call.
            Assert.Contains("public void Upload(string id, Microsoft.Http.HttpContent content)", text);
            Assert.Contains("StreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"PUT\", content)", text);

            // AsyncCached wraps the result in ManagementMethodCallResult and switches to the
            // Wrapped call.
            Assert.Contains("public ManagementMethodCallResult<" + Ns + "Item> Summary()", text);
            Assert.Contains("ExecuteServiceCallWrapped<" + Ns + "Item>(template.BindByName(this.Uri, parameters), \"GET\")", text);
        }

        [Fact]
        public void InterfaceFileHoldsTheClientSignaturesWithoutBodies()
        {
            var client = GenerateClient(typeof(IItems));
            var clientInterface = new ChildClientInterfaceGenerator("Mgmt", _folder, "IItems");
            clientInterface.GenerateCode(typeof(IItems), client.CodeCompileUnit, true);

            var text = File.ReadAllText(_folder + "IItemsMgmtClient.cs");

            Assert.Contains("public interface IItemsMgmtClient", text);
            Assert.Contains("void ResetConnection();", text);
            Assert.Contains(Ns + "Item Get(string shop, string id);", text);
            Assert.Contains("Task<" + Ns + "Item> StartGet(string shop, string id);", text);
            Assert.Contains("CachedResponse<" + Ns + "Item> CachedGet(string shop, string id, string knownETag);", text);
            // Only signatures carry over: no template and no constructor dependency appear in the
            // interface.
            Assert.DoesNotContain("UriTemplate", text);
            Assert.DoesNotContain("IClientAuthentication", text);
        }

        [Theory]
        [InlineData(typeof(IOneWayReturnsValue), typeof(InvalidOperationException),
            "Method 'Send' is marked as OneWay but its return type is 'System.String'")]
        [InlineData(typeof(IOneWayStream), typeof(InvalidOperationException),
            "Method 'Send' is marked as OneWay but has request/response stream parameter")]
        [InlineData(typeof(IUnmarkedStream), typeof(NotSupportedException),
            "Any Stream parameter must be marked with a ResponseStream or a RequestStream attribute. - Send")]
        [InlineData(typeof(ITwoRequestStreams), typeof(NotSupportedException),
            "Function cannot have more than one RequestStream attribute. - Send")]
        [InlineData(typeof(IUnboundParameter), typeof(InvalidOperationException),
            "Get generation failed, argument count does not match.")]
        public void RefusedContractsThrow(Type contract, Type exceptionType, string message)
        {
            // Assert.Throws given a Type requires that exact type, not a derived one.
            var exception = Assert.Throws(exceptionType, () => GenerateClient(contract));

            Assert.Equal(message, exception.Message);
        }

        [Fact]
        public void DataContractEnumOrLoneUnboundStringBecomesTheBody()
        {
            var text = ClientText(typeof(IBodies));

            // With a data-contract body, both the result type and the body type appear as type
            // arguments.
            Assert.Contains(
                "ExecuteServiceCall<" + Ns + "Item, " + Ns + "Item>(template.BindByName(this.Uri, parameters), item, \"POST\")",
                text);
            // For a void method, the enum body is passed with no type arguments.
            Assert.Contains("ExecuteServiceCall(template.BindByName(this.Uri, parameters), color, \"POST\")", text);
            Assert.Contains(
                "ExecuteServiceCall<" + Ns + "Item, System.String>(template.BindByName(this.Uri, parameters), text, \"POST\")",
                text);
            // Read takes the same text, but because {text} sits in its GET path, the value is
            // encoded into the parameters instead.
            Assert.Contains("parameters.Add(\"text\", ParameterEncoder.Encode(text));", text);
            Assert.Contains(
                "ExecuteServiceCall<" + Ns + "Item>(template.BindByName(this.Uri, parameters), \"GET\")", text);
        }

        [Fact]
        public void NoCachedVariantsForEnumOrDataContractParametersOrWebInvoke()
        {
            var text = ClientText(typeof(INotCached));

            // ByColor keeps its Start variant; only the Cached forms are withheld.
            Assert.Contains("StartByColor", text);
            Assert.DoesNotContain("CachedByColor", text);
            Assert.DoesNotContain("CachedSearch", text);
            Assert.DoesNotContain("CachedTouch", text);
        }
    }
}
