using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;

using Microsoft.CSharp;

namespace WCFClientGenerator
{
    /// <summary>
    /// Holds one compile unit with one namespace and one type in it. The derived generators fill
    /// Namespace and Class, and GenerateCodeFile writes the unit as C# source.
    /// </summary>
    public abstract class Generator
    {
        protected Generator(string namespaceName, string className)
        {
            this.Namespace = new CodeNamespace(namespaceName);
            this.Class = new CodeTypeDeclaration(className);
            this.Namespace.Types.Add(this.Class);
            this.CodeCompileUnit = new CodeCompileUnit();
            this.CodeCompileUnit.Namespaces.Add(this.Namespace);
        }

        /// <summary>
        /// The unit that is written; ChildClientInterfaceGenerator copies the methods of the
        /// client generator's unit from it.
        /// </summary>
        public CodeCompileUnit CodeCompileUnit { get; }

        protected CodeNamespace Namespace { get; }

        protected CodeTypeDeclaration Class { get; }

        protected void GenerateCodeFile(string fileName)
        {
            using (var provider = new CSharpCodeProvider())
            using (var writer = new StreamWriter(fileName))
            {
                provider.GenerateCodeFromCompileUnit(this.CodeCompileUnit, writer, new CodeGeneratorOptions());
            }
        }
    }
}
