/*
 * Generates, with CodeDOM and reflection, the source of a web service client class for a contract
 * type whose methods carry WebGet or WebInvoke attributes. The constructor fills the inherited
 * Class and Namespace with base types, an internal constructor and imports. GenerateCode then
 * walks the contract's public methods, enforces the OneWay and stream rules, and emits a
 * synchronous member plus, by attribute, a OneWay twin and Start, Cached and StartCached variants.
 * HandleParameter writes each body as snippet text that fills a UriTemplate from the arguments and
 * calls the service in memory or over HTTP, as the generated DoInMemoryCalls flag decides, inside
 * performance marks. Call GenerateCode once per instance.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.Http;

using Replay.ServiceHost.Contracts.Hosting;

using ServiceHost.InMemoryHosting.AsyncCachedExecution;

namespace WCFClientGenerator
{
    /// <summary>
    /// The generated class derives from ClientBase and implements the interface held in
    /// _baseInterfaceName. Every member this generator emits is added to the inherited Class, and
    /// every import goes to the inherited Namespace.
    /// </summary>
    public class ChildClientGenerator : Generator
    {
        /// <summary>
        /// Appended to the trimmed contract name to form both the generated class name and the
        /// output file name. For example, prefix "Admin" gives "...AdminClient".
        /// </summary>
        private readonly string _classNamePrefix;

        /// <summary>
        /// Directory part of the output file path. It is joined by plain string concatenation, so
        /// it must end with its own separator.
        /// </summary>
        private readonly string _outputPath;

        /// <summary>
        /// Name of the interface the generated class implements. For example, contract "IOrders"
        /// with prefix "Admin" gives "IOrdersAdminClient".
        /// </summary>
        private readonly string _baseInterfaceName;

        /// <summary>
        /// contractName.Substring(1) drops the first character, so contractName must be non-empty:
        /// "" throws ArgumentOutOfRangeException. Example: contract "IOrders" with prefix "Admin"
        /// passes "Replay.Admin.Client" and "OrdersAdminClient" to the base constructor.
        /// </summary>
        public ChildClientGenerator(Type type, string classNamePrefix, string outputPath, string contractName)
            : base("Replay." + classNamePrefix + ".Client", contractName.Substring(1) + classNamePrefix + "Client")
        {
            this._classNamePrefix = classNamePrefix;
            this._outputPath = outputPath;
            this._baseInterfaceName = "I" + contractName.Substring(1) + classNamePrefix + "Client";
            // The base class is added before the interface, because C# requires a base class to
            // come first in a base list.
            this.Class.BaseTypes.Add("ClientBase");
            this.Class.BaseTypes.Add(this._baseInterfaceName);

            // MemberAttributes.Assembly makes the generated constructor internal, so only code in
            // the generated client's assembly can create the client.
            var constructor = new CodeConstructor { Attributes = MemberAttributes.Assembly };

            // Only the contract type's own attributes are read (inherit false). The first
            // ManagementServiceAttribute, if any, supplies the URI prefix.
            var attributes = type.GetCustomAttributes(false);
            var uriPrefix = string.Empty;
            var managementServiceAttribute = attributes.OfType<ManagementServiceAttribute>().FirstOrDefault();
            if (managementServiceAttribute != null)
            {
                // The prefix is pasted between quotes into the generated base call as new Uri(uri,
                // "<prefix>"), a URI resolved relative to the caller's uri. Without the attribute
                // the prefix stays an empty string.
                uriPrefix = managementServiceAttribute.UriPrefix.ToString();
            }

            // The base call refers to clientProxy and uri by name, so the generated constructor's
            // first two parameters must keep exactly the names declared below.
            constructor.BaseConstructorArgs.Add(new CodeSnippetExpression("clientProxy"));
            constructor.BaseConstructorArgs.Add(new CodeSnippetExpression("new Uri(uri, \"" + uriPrefix + "\")"));
            constructor.Parameters.Add(new CodeParameterDeclarationExpression("IClientAuthentication", "clientProxy"));
            constructor.Parameters.Add(new CodeParameterDeclarationExpression("Uri", "uri"));

            // Both flags are copied into properties of the generated class. DoInMemoryCalls is the
            // condition that every non-stream body without a knownETag tests at run time.
            constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(bool), "doInMemoryCalls"));
            constructor.Statements.Add(new CodeSnippetExpression("DoInMemoryCalls = doInMemoryCalls"));

            constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(bool), "includeTimestampIntoRequest"));
            constructor.Statements.Add(new CodeSnippetExpression("IncludeTimestampIntoRequest = includeTimestampIntoRequest"));

            // Snippet text is not resolved by CodeDOM, so every namespace it relies on must be
            // imported here: System for Uri and Guid, and System.Collections.Specialized for
            // NameValueCollection.
            this.Class.Members.Add(constructor);
            this.Namespace.Imports.Add(new CodeNamespaceImport("System"));
            this.Namespace.Imports.Add(new CodeNamespaceImport("System.Collections.Specialized"));
            this.Namespace.Imports.Add(new CodeNamespaceImport("System.Threading.Tasks"));
            this.Namespace.Imports.Add(new CodeNamespaceImport("System.Diagnostics"));
            this.Namespace.Imports.Add(new CodeNamespaceImport("WCFClientBase"));
            this.Namespace.Imports.Add(new CodeNamespaceImport("Replay.Profiling"));
        }

        /// <summary>
        /// Builds the members in memory only; no file is written.
        /// </summary>
        public void GenerateCode(Type type)
        {
            this.GenerateCode(type, false);
        }

        /// <summary>
        /// Each call adds another ResetConnection member, so run this once per generator instance.
        /// Members are added per contract method in a fixed order: the plain method, its OneWay
        /// twin, Start..., then Cached... and StartCached....
        /// </summary>
        public void GenerateCode(Type type, bool createFile)
        {
            this.Namespace.Imports.Add(new CodeNamespaceImport(type.Namespace));

            AddResetConnectionMethod();

            var methods = type.GetMethods();

            foreach (var methodInfo in methods)
            {
                var customAttributes = methodInfo.GetCustomAttributes(true);

                // OneWay and AsyncCached decide which extra members are emitted and how each body
                // dispatches. Both are looked up with inherit true.
                var methodHasOneWayAttribute = customAttributes.Any(atr => atr is OneWayAttribute);
                var methodHasAsyncCachedAttribute = customAttributes.Any(atr => atr is AsyncCachedAttribute);

                // Runs before any member is built, so a OneWay method with a non-void return
                // aborts the whole generation. After this point every OneWay method is void.
                VerifyReturnType(methodInfo, methodHasOneWayAttribute);

                // With AsyncCached, the generated return type becomes
                // ManagementMethodCallResult<T>, built as text from the return type's FullName,
                // e.g. ManagementMethodCallResult<System.Int32>. HandleParameter then emits the
                // matching Wrapped calls.
                var method = new CodeMemberMethod
                {
                    Attributes = MemberAttributes.Public,
                    Name = methodInfo.Name,
                    ReturnType = methodHasAsyncCachedAttribute
                                     ? new CodeTypeReference(
                                           "ManagementMethodCallResult<"
                                           + methodInfo.ReturnType.FullName + ">")
                                     : (new CodeTypeReference(methodInfo.ReturnType))
                };
                // Without Final, CodeDOM's C# output would declare the member virtual.
                method.Attributes = MemberAttributes.Public | MemberAttributes.Final;

                var methodParameters = methodInfo.GetParameters();
                // Parameters that carry any attribute, such as stream markers, are left out of the
                // generated signature. They still count in methodParameters for the stream
                // checks below.
                var parameters =
                    methodParameters.Where(p => p.GetCustomAttributes(false).Length == 0).ToArray();

                // This filtered array is reused for the OneWay twin, the Start and Cached members,
                // and by HandleParameter for placeholder binding and its argument-count check.
                foreach (var param in parameters)
                {
                    // Parameter types are written by FullName, so generated signatures do not
                    // depend on imports for them.
                    method.Parameters.Add(new CodeParameterDeclarationExpression(param.ParameterType.FullName, param.Name));
                }

                // Each flag is true if at least one parameter carries the attribute.
                // VerifyCorrectStreamUsage later limits each kind to one parameter.
                var requestStreamAttributePresent =
                    methodParameters.Any(p => p.GetCustomAttributes(typeof(RequestStreamAttribute), false).Any());
                var responseStreamAttributePresent =
                    methodParameters.Any(p => p.GetCustomAttributes(typeof(ResponseStreamAttribute), false).Any());
                // Only an exact type match counts; a parameter typed as a Stream subclass does not
                // set this flag.
                var streamParameterPresent = methodParameters.Any(p => p.ParameterType == typeof(Stream));

                // A OneWay call can neither send nor return a stream, so any stream attribute or
                // Stream parameter on a OneWay method throws here.
                VerifyStreamParameters(
                    methodHasOneWayAttribute,
                    requestStreamAttributePresent,
                    responseStreamAttributePresent,
                    streamParameterPresent,
                    methodInfo);

                // Runs only when some parameter is typed exactly Stream; otherwise the
                // per-parameter attribute counts are not checked.
                if (streamParameterPresent)
                {
                    VerifyCorrectStreamUsage(
                        methodInfo.Name,
                        methodParameters,
                        requestStreamAttributePresent,
                        responseStreamAttributePresent);
                }

                // The stream parameter was dropped from the signature because it carries an
                // attribute. In its place the generated method takes an HttpContent named content,
                // which HandleParameter's emitted calls pass on.
                if (requestStreamAttributePresent)
                {
                    method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(HttpContent), "content"));
                }

                // A response stream replaces any return type set above, including the AsyncCached
                // wrapper.
                if (responseStreamAttributePresent)
                {
                    method.ReturnType = new CodeTypeReference(typeof(Stream));
                }

                // Read with inherit false. Every WebInvokeAttribute and every WebGetAttribute
                // found adds one body to the same generated method, because HandleParameter
                // appends statements on each call.
                var attrs = methodInfo.GetCustomAttributes(false);
                var post = attrs.OfType<WebInvokeAttribute>();

                CodeMemberMethod onewayMethod = null;

                // A OneWay method also gets a <Name>OneWay twin with the same filtered parameters
                // and the void return type that VerifyReturnType guarantees.
                if (methodHasOneWayAttribute)
                {
                    onewayMethod = new CodeMemberMethod
                                 {
                                     Attributes = MemberAttributes.Public,
                                     Name = string.Format(
                                         CultureInfo.InvariantCulture,
                                         "{0}OneWay",
                                         methodInfo.Name),
                                     ReturnType = new CodeTypeReference(methodInfo.ReturnType)
                                 };

                    onewayMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

                    foreach (var param in parameters)
                    {
                        onewayMethod.Parameters.Add(new CodeParameterDeclarationExpression(param.ParameterType.FullName, param.Name));
                    }
                }

                foreach (var attr in post)
                {
                    // The plain method passes false for methodHasOneWayAttribute even when the
                    // contract method is OneWay, so it gets an ordinary request-response body.
                    // Only the twin below gets the one-way body.
                    this.HandleParameter(
                        type,
                        method,
                        methodInfo,
                        parameters,
                        attr.UriTemplate,
                        attr.Method,
                        false,
                        requestStreamAttributePresent,
                        responseStreamAttributePresent,
                        false,
                        false,
                        methodHasAsyncCachedAttribute);

                    if (methodHasOneWayAttribute)
                    {
                        // Here the OneWay flag is true and AsyncCached is false, so
                        // HandleParameter emits ExecuteOneWayServiceCall or its in-memory
                        // counterpart.
                        this.HandleParameter(
                            type,
                            onewayMethod,
                            methodInfo,
                            parameters,
                            attr.UriTemplate,
                            attr.Method,
                            false,
                            requestStreamAttributePresent,
                            responseStreamAttributePresent,
                            false,
                            true,
                            false);
                    }
                }

                // WebGet has no Method of its own, so these routes always use the verb "GET".
                var gets = attrs.OfType<WebGetAttribute>();

                foreach (var attr in gets)
                {
                    this.HandleParameter(
                        type,
                        method,
                        methodInfo,
                        parameters,
                        attr.UriTemplate,
                        "GET",
                        false,
                        requestStreamAttributePresent,
                        responseStreamAttributePresent,
                        false,
                        false,
                        methodHasAsyncCachedAttribute);
                }

                this.Class.Members.Add(method);

                if (methodHasOneWayAttribute)
                {
                    this.Class.Members.Add(onewayMethod);
                }

                // The Start... member is built with cached false. GetCacheMethods below may add
                // the cached variants, which call GetAsynchMethods again with cached true.
                this.GetAsynchMethods(
                    type,
                    methodInfo,
                    parameters,
                    attrs,
                    requestStreamAttributePresent,
                    responseStreamAttributePresent,
                    false,
                    methodHasOneWayAttribute);

                // Adds Cached... and StartCached... only for non-void, non-OneWay GET methods
                // whose parameters pass its type checks.
                this.GetCacheMethods(type, methodInfo, parameters, attrs, methodHasOneWayAttribute);
            }

            // Example: outputPath "gen/", contract type IOrders and prefix "Admin" give
            // "gen/OrdersAdminClient.cs". The file name comes from type.Name, not from the
            // contractName given to the constructor, so if the two differ the file name and the
            // class name differ.
            if (createFile)
            {
                this.GenerateCodeFile(this._outputPath + type.Name.Substring(1) + this._classNamePrefix + "Client.cs");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when a OneWay method has a request or response stream
        /// attribute or a Stream parameter. Non-OneWay methods always pass.
        /// </summary>
        private static void VerifyStreamParameters(
            bool methodHasOneWayAttribute,
            bool requestStream,
            bool responseStream,
            bool streamParameterPresent,
            MethodInfo methodInfo)
        {
            if (methodHasOneWayAttribute && (requestStream || responseStream || streamParameterPresent))
            {
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Method '{0}' is marked as OneWay but has request/response stream parameter",
                        methodInfo.Name));
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when a OneWay method returns anything but void. The
        /// message names the method and the full name of its return type.
        /// </summary>
        private static void VerifyReturnType(MethodInfo methodInfo, bool methodHasOneWayAttribute)
        {
            if (methodInfo.ReturnType != typeof(void) && methodHasOneWayAttribute)
            {
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Method '{0}' is marked as OneWay but its return type is '{1}'",
                        methodInfo.Name,
                        methodInfo.ReturnType.FullName));
            }
        }

        /// <summary>
        /// Emits public void ResetConnection(), whose body calls the ResetConnection overload that
        /// takes the client's Uri, and records the base interface in ImplementationTypes.
        /// </summary>
        private void AddResetConnectionMethod()
        {
            var resetConnectionMethod = new CodeMemberMethod
            {
                Attributes = MemberAttributes.Public | MemberAttributes.Final,
                Name = "ResetConnection",
                ReturnType = new CodeTypeReference(typeof(void))
            };
            resetConnectionMethod.ImplementationTypes.Add(this._baseInterfaceName);
            resetConnectionMethod.Statements.Add(new CodeSnippetExpression("ResetConnection(Uri)"));
            this.Class.Members.Add(resetConnectionMethod);
        }

        /// <summary>
        /// Every Stream-typed parameter must carry a RequestStream or ResponseStream attribute, and
        /// at most one parameter may carry each. Any breach throws NotSupportedException with the
        /// method name appended. Example: two parameters marked RequestStream give
        /// cntRequestStreams 2 and throw.
        /// </summary>
        private static void VerifyCorrectStreamUsage(
            string methodName,
            IEnumerable<ParameterInfo> parameters,
            bool requestStreamAttributePresent,
            bool responseStreamAttributePresent)
        {
            // verify we have either response or request stream attribute for each stream param
            if (parameters.Where(parameter => parameter.ParameterType == typeof(Stream)).Any(
                parameter => !parameter.GetCustomAttributes(typeof(RequestStreamAttribute), true).Any() &&
                             !parameter.GetCustomAttributes(typeof(ResponseStreamAttribute), true).Any()))
            {
                throw new NotSupportedException("Any Stream parameter must be marked with a ResponseStream or a RequestStream attribute. - "
                                                + methodName);
            }

            // verify we have not more the one stream attribute of each type
            if (requestStreamAttributePresent)
            {
                // Counts over all parameters, not only the Stream-typed ones.
                var cntRequestStreams = parameters.Count(p => p.GetCustomAttributes(typeof(RequestStreamAttribute), true).Any());
                if (cntRequestStreams > 1)
                {
                    throw new NotSupportedException("Function cannot have more than one RequestStream attribute. - "
                                                    + methodName);
                }
            }

            if (responseStreamAttributePresent)
            {
                var cntResponseStreams = parameters.Count(p => p.GetCustomAttributes(typeof(ResponseStreamAttribute), true).Any());
                if (cntResponseStreams > 1)
                {
                    throw new NotSupportedException("Function cannot have more than one ResponseStream attribute. - "
                                                    + methodName);
                }
            }
        }

        /// <summary>
        /// Emits Start&lt;Name&gt;, or StartCached&lt;Name&gt; when cached, and builds its body
        /// through HandleParameter with asynch true. Void methods get Task, or
        /// Task&lt;System.IO.Stream&gt; with a response stream. Other methods get Task&lt;T&gt; or
        /// Task&lt;CachedResponse&lt;T&gt;&gt;, with T written by FullName.
        /// </summary>
        private void GetAsynchMethods(
            Type type,
            MethodInfo methodInfo,
            ParameterInfo[] parameters,
            IEnumerable<object> customAttributes,
            bool requestStream,
            bool responseStream,
            bool cached,
            bool methodHasOneWayAttribute)
        {
            var method = new CodeMemberMethod
                             {
                                 Attributes = MemberAttributes.Public, 
                                 Name = "Start" + methodInfo.Name
                             };
            if (cached)
            {
                method.Name = "StartCached" + methodInfo.Name;
            }

            if (methodInfo.ReturnType == typeof(void))
            {
                // Void methods have no cached or OneWay async variant. OneWay contract methods
                // always stop here because VerifyReturnType forced them to void, so the OneWay
                // flag is false in every HandleParameter call below.
                if (cached || methodHasOneWayAttribute)
                {
                    return;
                }

                method.ReturnType = responseStream
                                        ? new CodeTypeReference("Task<System.IO.Stream>")
                                        : new CodeTypeReference(typeof(Task));
            }
            else
            {
                method.ReturnType = cached
                                        ? new CodeTypeReference(
                                              "Task<CachedResponse<" + methodInfo.ReturnType.FullName + ">>")
                                        : new CodeTypeReference("Task<" + methodInfo.ReturnType.FullName + ">");
            }

            method.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            foreach (var p in parameters)
            {
                method.Parameters.Add(new CodeParameterDeclarationExpression(p.ParameterType.FullName, p.Name));
            }

            // Parameters are appended in a fixed order: the contract parameters, then knownETag
            // for cached variants, then content for request streams.
            if (cached)
            {
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "knownETag"));
            }

            if (requestStream)
            {
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(HttpContent), "content"));
            }

            var post = customAttributes.OfType<WebInvokeAttribute>();
            // Cached async variants exist only for GET. A method carrying any WebInvoke attribute
            // returns before the member is added, so it gets no StartCached member even if it also
            // has WebGet.
            if (cached && post.Any())
            {
                return;
            }

            foreach (var attr in post)
            {
                // Each WebInvoke and WebGet attribute appends one body, as in GenerateCode.
                this.HandleParameter(type, method, methodInfo, parameters, attr.UriTemplate, attr.Method, true, requestStream, responseStream, cached, methodHasOneWayAttribute, false);
            }

            var gets = customAttributes.OfType<WebGetAttribute>();
            foreach (var attr in gets)
            {
                this.HandleParameter(
                    type,
                    method,
                    methodInfo,
                    parameters,
                    attr.UriTemplate,
                    "GET",
                    true,
                    requestStream,
                    responseStream,
                    cached,
                    methodHasOneWayAttribute,
                    false);
            }

            this.Class.Members.Add(method);
        }

        /// <summary>
        /// Emits Cached&lt;Name&gt;, which returns CachedResponse&lt;T&gt; and takes a trailing
        /// knownETag parameter, then StartCached&lt;Name&gt; through GetAsynchMethods. Only
        /// non-void, non-OneWay methods with at least one WebGet qualify.
        /// </summary>
        private void GetCacheMethods(
            Type type, MethodInfo methodInfo, ParameterInfo[] parameters, IEnumerable<object> customAttributes, bool methodHasOneWayAttribute)
        {
            if (methodInfo.ReturnType == typeof(void) || methodHasOneWayAttribute)
            {
                return;
            }

            var get = customAttributes.OfType<WebGetAttribute>();

            if (!get.Any())
            {
                return;
            }

            // A parameter whose type has DataContractAttribute or is an enum cancels both cached
            // members; CollectionDataContract types are not checked here. In HandleParameter's
            // cached path, a body parameter can therefore only come from a collection data
            // contract or the lone-string rule.
            foreach (var param in parameters)
            {
                var paramType = param.ParameterType;
                var attrib = paramType.GetCustomAttributes(false);

                var dataContract = attrib.OfType<DataContractAttribute>();
                if (dataContract.Any())
                {

                    return;
                }

                if (paramType.IsEnum)
                {
                    return;
                }
            }

            var method = new CodeMemberMethod
                             {
                                 Attributes = MemberAttributes.Public | MemberAttributes.Final, 
                                 Name = "Cached" + methodInfo.Name, 
                                 ReturnType =
                                     new CodeTypeReference(
                                     "CachedResponse<" + methodInfo.ReturnType.FullName + ">")
                             };

            foreach (var param in parameters)
            {
                method.Parameters.Add(new CodeParameterDeclarationExpression(param.ParameterType.FullName, param.Name));
            }

            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "knownETag"));

            foreach (var attr in get)
            {
                // Cached bodies are synchronous and always use GET. With cached true they skip the
                // DoInMemoryCalls switch and pass knownETag to the HTTP call.
                this.HandleParameter(type, method, methodInfo, parameters, attr.UriTemplate, "GET", false, false, false, true, methodHasOneWayAttribute, false);
            }

            this.Class.Members.Add(method);

            // The async cached variant is built after Cached<Name> is added; with cached true,
            // GetAsynchMethods names it StartCached<Name>.
            this.GetAsynchMethods(type, methodInfo, parameters, customAttributes, false, false, true, methodHasOneWayAttribute);
        }

        /// <summary>
        /// Appends to codeMember the body for one route. It declares template, parameters and
        /// parameterValues, then emits one call chosen by the stream flags, body parameter, return
        /// type, OneWay, AsyncCached, asynch and cached. checkCount tallies placeholders plus one
        /// body parameter and must end equal to parameters.Length, so every signature parameter
        /// must be either a placeholder or the single body parameter.
        /// </summary>
        private void HandleParameter(
            Type type,
            CodeMemberMethod codeMember,
            MethodInfo methodInfo,
            ParameterInfo[] parameters,
            string template,
            string method,
            bool asynch,
            bool requestStream,
            bool responseStream,
            bool cached,
            bool methodHasOneWayAttribute,
            bool methodHasAsyncCachedAttribute)
        {
            var checkCount = 0;

            // add using-statement for method.ReturnType: Only of interest if it is a generic type, but it is simpler to always do this
            this.Namespace.Imports.Add(new CodeNamespaceImport(methodInfo.ReturnType.Namespace));
            // Needed for the List<object> emitted below.
            this.Namespace.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));

            // The template text is pasted unchanged inside quotes, so it must contain nothing that
            // needs escaping in a C# string literal.
            AddCodeSegment(codeMember, "var template = new UriTemplate(\"" + template + "\")");
            AddCodeSegment(codeMember, "var parameters = new NameValueCollection()");
            
            // Captures the text between each pair of braces without the braces. For example,
            // "orders/{id}/items/{item}" yields "id" and "item".
            const string Pattern = @"(?<=\{)([^\}]+)(?=\})";
            var regex = new Regex(Pattern);
            var matches = regex.Matches(template);

            for (int i = 0; i <= matches.Count - 1; i++)
            {
                // A placeholder that equals a parameter name binds that parameter; otherwise it
                // falls back to the parameter at the same position. For example, template
                // "{orderId}" with the single parameter id binds id. If a name matches nothing and
                // its position is past the end of parameters, indexing throws
                // IndexOutOfRangeException.
                var name = parameters.Any(p => p.Name == matches[i].Value) ? matches[i].Value : parameters[i].Name;
                // Emits parameters.Add("id", ParameterEncoder.Encode(id)). The placeholder text is
                // the key that the emitted BindByName call looks up.
                AddCodeSegment(codeMember, "parameters.Add(\"" + matches[i] + "\", ParameterEncoder.Encode(" + name + "))");

                // Counts placeholders, not distinct parameters, so a name used twice in the
                // template counts twice.
                checkCount++;
            }

            // parameterValues lists every signature parameter in declaration order. Only the
            // in-memory calls use it, passing these values instead of a bound URI.
            AddCodeSegment(codeMember, "var parameterValues = new List<object>()");
            foreach (var param in parameters)
            {
                AddCodeSegment(codeMember, string.Format(CultureInfo.InvariantCulture, "parameterValues.Add({0})", param.Name));
            }

            // Stream routes always go over HTTP: no branch here emits the DoInMemoryCalls switch
            // or performance marks.
            if (responseStream || requestStream)
            {
                var isBodyParameter = false;

                foreach (var param in parameters)
                {
                    var paramType = param.ParameterType;
                    this.Namespace.Imports.Add(new CodeNamespaceImport(paramType.Namespace));
                    var attrib = paramType.GetCustomAttributes(false);

                    var dataContract = attrib.OfType<DataContractAttribute>();
                    var collectionDataContract =
                        paramType.GetCustomAttributes(false).OfType<CollectionDataContractAttribute>();

                    // Once isBodyParameter is set to true it is never cleared. The first
                    // qualifying parameter therefore decides the body, and later parameters are
                    // never checked.
                    if (dataContract.Any() || collectionDataContract.Any())
                    {
                        isBodyParameter = true;
                    }
                    else
                    {
                        if (paramType.IsEnum)
                        {
                            isBodyParameter = true;
                        }

                        // A lone string parameter becomes the body only when the template has no
                        // placeholders; with a placeholder, checkCount is already above zero.
                        if (checkCount == 0 && paramType == typeof(string) && parameters.Length == 1)
                        {
                            isBodyParameter = true;
                        }
                    }

                    if (isBodyParameter)
                    {
                        checkCount++;
                        if (responseStream)
                        {
                            if (requestStream)
                            {
                                // method with request and response stream parameter requested -> client function signature must allow passing
                                // of request stream -> pass through stream param, request stream, response stream
                                throw new NotImplementedException();
                            }

                            // A body parameter plus a response stream: the parameter is sent and
                            // the Stream is returned. The async form returns the started task.
                            if (asynch)
                            {
                                AddCodeSegment(
                                    codeMember,
                                    "return StartStreamExecuteServiceCall(template.BindByName(this.Uri, parameters), " + param.Name
                                    + ", \"" + method + "\")");
                            }
                            else
                            {
                                AddCodeSegment(
                                    codeMember, "return StreamExecuteServiceCall(template.BindByName(this.Uri, parameters), "
                                                + param.Name + ", \"" + method + "\")");
                            }
                        }
                        else
                        {
                            if (asynch)
                            {
                                throw new NotImplementedException();
                            }

                            throw new NotImplementedException();
                        }

                        // Only the first body parameter is used.
                        break;
                    }
                }

                // No body parameter: any request data comes from the generated content parameter.
                if (!isBodyParameter)
                {
                    if (responseStream)
                    {
                        // Both stream kinds: content is sent and the response stream is returned.
                        if (requestStream)
                        {
                            if (asynch)
                            {
                                AddCodeSegment(
                                    codeMember,
                                    "return StartStreamExecuteServiceCallWithContent(template.BindByName(this.Uri, parameters), \""
                                    + method + "\", content)");
                            }
                            else
                            {
                                AddCodeSegment(
                                    codeMember, 
                                    "return StreamExecuteServiceCallWithContent(template.BindByName(this.Uri, parameters), \""
                                    + method + "\", content)");
                            }
                        }
                        else if (asynch)
                        {
                            // Response stream only: nothing is sent as a body.
                            AddCodeSegment(
                                codeMember,
                                "return StartStreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"" + method + "\")");
                        }
                        else
                        {
                            AddCodeSegment(
                                codeMember,
                                "return StreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"" + method + "\")");
                        }
                    }
                    else
                    {
                        if (asynch)
                        {
                            // Request stream without a response stream: the generated content
                            // parameter is passed as the body.
                            AddCodeSegment(
                                codeMember,
                                "return StartStreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"" + method
                                + "\", content)");
                        }
                        else
                        {
                            AddCodeSegment(codeMember, 
                                "StreamExecuteServiceCall(template.BindByName(this.Uri, parameters), \"" + method + "\", content)");
                        }
                    }
                }
            }
            else
            {
                // Non-stream routes. Each call below is wrapped by GetProfiledCodeSegment and,
                // except the knownETag calls, by an if (DoInMemoryCalls) switch. The switch picks
                // an in-memory call fed by parameterValues or an HTTP call on the bound URI.
                var isBodyParameter = false;

                foreach (var param in parameters)
                {
                    var paramType = param.ParameterType;
                    this.Namespace.Imports.Add(new CodeNamespaceImport(paramType.Namespace));
                    var attrib = paramType.GetCustomAttributes(false);

                    var dataContract = attrib.OfType<DataContractAttribute>();
                    var collectionDataContract =
                        paramType.GetCustomAttributes(false).OfType<CollectionDataContractAttribute>();

                    if (dataContract.Any() || collectionDataContract.Any())
                    {
                        isBodyParameter = true;
                    }
                    else
                    {
                        // An enum qualifies even when it also fills a placeholder, and then it is
                        // counted twice. For example, a lone enum parameter status with template
                        // "{status}" ends with checkCount 2 against one parameter, and the final
                        // check throws.
                        if (paramType.IsEnum)
                        {
                            isBodyParameter = true;
                        }

                        if (checkCount == 0 && paramType == typeof(string) && parameters.Length == 1)
                        {
                            isBodyParameter = true;
                        }
                    }

                    // The HTTP call sends this parameter as the request body and names its type as
                    // the second generic argument, e.g. ExecuteServiceCall<Ns.Order,
                    // Ns.OrderQuery>(uri, query, "POST").
                    if (isBodyParameter)
                    {
                        checkCount++;

                        // Void calls are profiled with isReturnTypeVoid true, so no returnValue is
                        // declared or returned. The async form is the exception: it returns the
                        // started Task.
                        if (methodInfo.ReturnType == typeof(void))
                        {
                            if (methodHasOneWayAttribute)
                            {
                                // Only the OneWay twin reaches this branch, because GenerateCode
                                // sets the OneWay flag only for that twin.
                                AddConditionalExpression(
                                    codeMember,
                                    "DoInMemoryCalls",
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "ExecuteOneWayInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                        type.FullName,
                                        methodInfo.Name,
                                        "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true),
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "ExecuteOneWayServiceCall(template.BindByName(this.Uri, parameters), {0}, \"{1}\");",
                                        param.Name,
                                        method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true));
                            }
                            else if (asynch)
                            {
                                // Void async calls return the started Task, and the end mark is
                                // chained onto it as for the other async calls.
                                AddConditionalExpression(
                                    codeMember,
                                    "DoInMemoryCalls",
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "StartExecuteInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                        type.FullName,
                                        methodInfo.Name,
                                        "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true, false),
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "StartExecuteServiceCall(template.BindByName(this.Uri, parameters), {0}, \"{1}\");",
                                        param.Name,
                                        method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true, false));
                            }
                            else
                            {
                                // Synchronous void request-response call.
                                AddConditionalExpression(
                                    codeMember,
                                    "DoInMemoryCalls",
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "ExecuteInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                        type.FullName,
                                        methodInfo.Name,
                                        "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true),
                                    GetProfiledCodeSegment(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "ExecuteServiceCall(template.BindByName(this.Uri, parameters), {0}, \"{1}\");",
                                        param.Name,
                                        method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true));
                            }
                        }
                        else if (methodHasAsyncCachedAttribute)
                        {
                            // AsyncCached: the Wrapped calls produce the
                            // ManagementMethodCallResult<T> set as the return type in
                            // GenerateCode. Only the plain synchronous method passes this flag, so
                            // it is never combined with asynch or cached, even though it is tested
                            // first.
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(CultureInfo.InvariantCulture,
                                        "ExecuteInMemoryServiceCallWrapped<{0}>(\"{1}\", \"{2}\", {3});",
                                        methodInfo.ReturnType.FullName,
                                        type.FullName,
                                        methodInfo.Name,
                                        "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)),
                                GetProfiledCodeSegment(string.Format(CultureInfo.InvariantCulture,
                                        "ExecuteServiceCallWrapped<{0}, {1}>(template.BindByName(this.Uri, parameters), {2}, \"{3}\");",
                                        methodInfo.ReturnType.FullName,
                                        paramType.FullName,
                                        param.Name,
                                        method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)));
                        }
                        else if (asynch && cached)
                        {
                            // Cached async: always HTTP, with no in-memory switch, and knownETag
                            // is passed on. It is profiled as async, so the end mark is chained
                            // onto the returned task.
                            AddProfiledCodeSegment(
                                codeMember,
                                "StartExecuteServiceCall<" + methodInfo.ReturnType.FullName + ", "
                                + paramType.FullName + ">(template.BindByName(this.Uri, parameters), " + param.Name + ", \""
                                + method + "\", knownETag)", MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true);
                        }
                        else if (asynch)
                        {
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "StartExecuteInMemoryServiceCall<{0}>(\"{1}\", \"{2}\", {3});",
                                    methodInfo.ReturnType.FullName,
                                    type.FullName,
                                    methodInfo.Name,
                                    "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true),
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "StartExecuteServiceCall<{0}, {1}>(template.BindByName(this.Uri, parameters), {2}, \"{3}\");",
                                    methodInfo.ReturnType.FullName,
                                    paramType.FullName,
                                    param.Name,
                                    method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true));
                        }
                        else if (cached)
                        {
                            // Cached sync: HTTP only, with knownETag.
                            AddProfiledCodeSegment(
                                codeMember,
                                "ExecuteServiceCall<" + methodInfo.ReturnType.FullName + ", " + paramType.FullName
                                + ">(template.BindByName(this.Uri, parameters), " + param.Name + ", \"" + method
                                + "\", knownETag)", MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name));
                        }
                        else
                        {
                            // Default: a synchronous request-response call returning T.
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteInMemoryServiceCall<{0}>(\"{1}\", \"{2}\", {3});",
                                    methodInfo.ReturnType.FullName,
                                    type.FullName,
                                    methodInfo.Name,
                                    "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)),
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteServiceCall<{0}, {1}>(template.BindByName(this.Uri, parameters), {2}, \"{3}\");",
                                    methodInfo.ReturnType.FullName,
                                    paramType.FullName,
                                    param.Name,
                                    method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)));
                        }

                        // Stops at the first body parameter. A second data-contract parameter that
                        // is not a placeholder leaves checkCount one short, and the final check
                        // throws.
                        break;
                    }
                }

                // No body parameter: every call form drops the body argument, and the HTTP call
                // takes only the bound URI and the verb.
                if (!isBodyParameter)
                {
                    if (methodInfo.ReturnType == typeof(void))
                    {
                        if (methodHasOneWayAttribute)
                        {
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteOneWayInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                    type.FullName,
                                    methodInfo.Name,
                                    "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true),
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteOneWayServiceCall(template.BindByName(this.Uri, parameters), \"{0}\");",
                                    method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true));
                        }
                        else if (asynch)
                        {
                            // Async void returns the started Task, with the end mark chained onto
                            // it.
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "StartExecuteInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                    type.FullName,
                                    methodInfo.Name,
                                    "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true),
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "StartExecuteServiceCall(template.BindByName(this.Uri, parameters), \"{0}\");",
                                    method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true));
                        }
                        else
                        {
                            AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteInMemoryServiceCall(\"{0}\", \"{1}\", {2});",
                                    type.FullName,
                                    methodInfo.Name,
                                    "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true),
                                GetProfiledCodeSegment(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ExecuteServiceCall(template.BindByName(this.Uri, parameters), \"{0}\");",
                                    method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), false, true));
                        }
                    }
                    else if (methodHasAsyncCachedAttribute)
                    {
                        // Wrapped call without a body, so ExecuteServiceCallWrapped takes only the
                        // result type as a generic argument.
                        AddConditionalExpression(
                                codeMember,
                                "DoInMemoryCalls",
                                GetProfiledCodeSegment(string.Format(CultureInfo.InvariantCulture,
                                        "ExecuteInMemoryServiceCallWrapped<{0}>(\"{1}\", \"{2}\", {3});",
                                        methodInfo.ReturnType.FullName,
                                        type.FullName,
                                        methodInfo.Name,
                                        "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)),
                                GetProfiledCodeSegment(string.Format(CultureInfo.InvariantCulture,
                                        "ExecuteServiceCallWrapped<{0}>(template.BindByName(this.Uri, parameters), \"{1}\");",
                                        methodInfo.ReturnType.FullName,
                                        method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)));
                    }
                    else if (asynch && cached)
                    {
                        AddProfiledCodeSegment(
                            codeMember,
                            "StartExecuteServiceCall<" + methodInfo.ReturnType.FullName
                            + ">(template.BindByName(this.Uri, parameters), \"" + method + "\", knownETag)", MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true);
                    }
                    else if (asynch)
                    {
                        AddConditionalExpression(
                            codeMember,
                            "DoInMemoryCalls",
                            GetProfiledCodeSegment(string.Format(
                                CultureInfo.InvariantCulture,
                                "StartExecuteInMemoryServiceCall<{0}>(\"{1}\", \"{2}\", {3});",
                                methodInfo.ReturnType.FullName,
                                type.FullName,
                                methodInfo.Name,
                                "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true),
                            GetProfiledCodeSegment(string.Format(
                                CultureInfo.InvariantCulture,
                                "StartExecuteServiceCall<{0}>(template.BindByName(this.Uri, parameters), \"{1}\");",
                                methodInfo.ReturnType.FullName,
                                method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name), true));
                    }
                    else if (cached)
                    {
                        AddProfiledCodeSegment(
                            codeMember,
                            "ExecuteServiceCall<" + methodInfo.ReturnType.FullName
                            + ">(template.BindByName(this.Uri, parameters), \"" + method + "\", knownETag)", MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name));
                    }
                    else
                    {
                        AddConditionalExpression(
                            codeMember,
                            "DoInMemoryCalls",
                            GetProfiledCodeSegment(string.Format(
                                CultureInfo.InvariantCulture,
                                "ExecuteInMemoryServiceCall<{0}>(\"{1}\", \"{2}\", {3});",
                                methodInfo.ReturnType.FullName,
                                type.FullName,
                                methodInfo.Name,
                                "parameterValues"), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)),
                            GetProfiledCodeSegment(string.Format(
                                CultureInfo.InvariantCulture,
                                "ExecuteServiceCall<{0}>(template.BindByName(this.Uri, parameters), \"{1}\");",
                                methodInfo.ReturnType.FullName,
                                method), MakeDetailedCalledMethodInfo(type.FullName, methodInfo.Name)));
                    }
                }
            }

            // Example: parameters (id, filter) with template "items/{id}" and filter an int. id
            // adds 1, but filter is neither a data contract, nor an enum, nor a lone string, so
            // checkCount ends at 1 against 2 and the whole generation throws.
            if (checkCount != parameters.Length)
            {
                throw new InvalidOperationException(
                    codeMember.Name + " generation failed, argument count does not match.");
            }
        }

        /// <summary>
        /// Builds the label used in performance marks; ("Ns.IOrders", "Get") gives
        /// "Ns.IOrders.Get()".
        /// </summary>
        private static string MakeDetailedCalledMethodInfo(string typeName, string methodName)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}()", typeName, methodName);
        }

        /// <summary>
        /// Adding a CodeSnippetExpression to a statement collection wraps it in an expression
        /// statement, so CodeDOM writes the closing semicolon and snippets are passed without one.
        /// </summary>
        private static void AddCodeSegment(CodeMemberMethod codeMember, string code)
        {
            codeMember.Statements.Add(new CodeSnippetExpression(code));
        }

        /// <summary>
        /// Wraps one call in profiling text and appends it as a statement. It is used for the
        /// knownETag calls, which have no in-memory alternative.
        /// </summary>
        private static void AddProfiledCodeSegment(CodeMemberMethod codeMember, string code, string calledMethod, bool isAsync = false, bool isReturnTypeVoid = false)
        {
            codeMember.Statements.Add(new CodeSnippetExpression(GetProfiledCodeSegment(code, calledMethod, isAsync, isReturnTypeVoid)));
        }

        /// <summary>
        /// Emits one snippet of the form "if (DoInMemoryCalls) {&lt;true&gt;; }else {
        /// &lt;false&gt;; }". Each branch is its own block, so the performanceLogger, tag and
        /// returnValue declared by both profiled segments do not collide.
        /// </summary>
        private static void AddConditionalExpression(
            CodeMemberMethod codeMember, string condition, string trueExpression, string falseExpression)
        {
            var sb = new StringBuilder();
            // Doubled braces are literal braces in AppendFormat.
            sb.AppendFormat(CultureInfo.InvariantCulture, "if ({0}) {{", condition);
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}; }}", trueExpression);
            sb.AppendFormat(CultureInfo.InvariantCulture, "else {{ {0}; }}", falseExpression);
            codeMember.Statements.Add(new CodeSnippetExpression(sb.ToString()));
        }

        /// <summary>
        /// Returns multi-line snippet text: fetch the logger, make a tag, call StartMark, run the
        /// call, end the mark, and return returnValue unless isReturnTypeVoid is set. The last line
        /// has no semicolon; AddConditionalExpression or the statement wrapper supplies it.
        /// </summary>
        private static string GetProfiledCodeSegment(string code, string calledMethod, bool isAsync = false, bool isReturnTypeVoid = false)
        {
            var sb = new StringBuilder();
            sb.AppendLine("var performanceLogger = WebPerformanceLogger.Current;");
            // The tag is a fresh Guid only when the current logger is a
            // WebPerformanceLoggerImplementation; for any other logger it is an empty string.
            sb.AppendLine(
                "var tag = performanceLogger is WebPerformanceLoggerImplementation ? Guid.NewGuid().ToString() : string.Empty;");
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "performanceLogger.StartMark(tag, \"WCF\", \"{0}\");", calledMethod));
            if (!isReturnTypeVoid)
            {
                sb.Append("var returnValue = ");
            }

            sb.Append(code);
            sb.AppendLine(";");
            // For async calls returnValue is a Task, and EndMark runs in a continuation when that
            // task finishes, while the original task is what gets returned. No caller combines
            // isAsync with isReturnTypeVoid, since the continuation needs returnValue.
            if (isAsync)
            {
                sb.AppendLine("returnValue.ContinueWith(t => performanceLogger.EndMark(tag));");
            }
            else
            {
                sb.AppendLine("performanceLogger.EndMark(tag);");
            }
            if (!isReturnTypeVoid)
            {
                sb.Append("return returnValue");
            }

            return sb.ToString();
        }
    }
}
