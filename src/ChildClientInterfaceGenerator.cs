/*
 * Builds a CodeDOM interface named "I" plus the contract name without its first character, then
 * the prefix, then "Client", in namespace "Replay.<prefix>.Client". GenerateCode imports the
 * namespaces of the given type and of its public methods' return and parameter types, then copies
 * the method members of the compile unit's first type into the interface, optionally writing a
 * file.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Reflection;

namespace WCFClientGenerator
{
    public class ChildClientInterfaceGenerator : Generator
    {
        private readonly string _outputPath;

        /// <summary>
        /// Contract "IOrders" with prefix "Shop" gives "IOrdersShopClient"; an empty contract name
        /// makes Substring(1) throw.
        /// </summary>
        public ChildClientInterfaceGenerator(string classNamePrefix, string outputPath, string contractName) : base(
            "Replay." + classNamePrefix + ".Client", "I" + contractName.Substring(1) + classNamePrefix + "Client")
        {
            _outputPath = outputPath;

            Class.IsInterface = true;

            Namespace.Imports.Add(new CodeNamespaceImport("System"));
            Namespace.Imports.Add(new CodeNamespaceImport("System.Collections.Specialized"));
            Namespace.Imports.Add(new CodeNamespaceImport("System.Threading.Tasks"));
            Namespace.Imports.Add(new CodeNamespaceImport("WCFClientBase"));
        }

        public void GenerateCode(Type type, CodeCompileUnit codeCompileUnit)
        {
            GenerateCode(type, codeCompileUnit, false);
        }

        public void GenerateCode(Type type, CodeCompileUnit codeCompileUnit, bool createFile)
        {
            Namespace.Imports.Add(new CodeNamespaceImport(type.Namespace));

            var methods = type.GetMethods();

            foreach (var methodInfo in methods)
            {
                Namespace.Imports.Add(new CodeNamespaceImport(methodInfo.ReturnType.Namespace));

                foreach (var param in methodInfo.GetParameters())
                {
                    Namespace.Imports.Add(new CodeNamespaceImport(param.ParameterType.Namespace));
                }
            }


            // Reads only the first type of the first namespace, so both must exist.
            foreach (var member in codeCompileUnit.Namespaces[0].Types[0].Members.OfType<CodeMemberMethod>())
            {
                Class.Members.Add(member);
            }

            if (createFile)
            {
                // The path is plain concatenation, so outputPath needs its own trailing separator.
                GenerateCodeFile(_outputPath + Class.Name + ".cs");
            }
        }
    }
}
