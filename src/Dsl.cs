/*
 * Compiles one Boo script file into a library and exposes the class it produces. A caller first
 * fills References, Namespaces and BaseTypeName, then calls Load. CompileScript builds a
 * duck-typed compiler and inserts GlobalsToBaseClassExecute into its pipeline. That step wraps the
 * script's top-level statements in an Execute method on a class deriving from the base type.
 * ProcessResult then stores the compiler context and looks up that class by the script's file
 * name. Errors, Result and GeneratedType read what the last Load stored.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using Boo.Lang;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Pipelines;
using Boo.Lang.Runtime;
namespace Dsl.Demo
{

    [Serializable()]

    public class CompilerBootStrapping
    {

        protected Type _type;

        protected CompilerContext _result;

        protected List<Assembly> _references;

        protected StringCollection _namespaces;

        protected string _baseTypeName;

        public CompilerErrorCollection Errors
        {
            get
            {
                // Valid only after Load has run, because _result stays null until ProcessResult
                // sets it.
                return _result.Errors;
            }
        }

        public bool Load(string file)
        {
            if (file == null) throw new ArgumentNullException("file");
            CompilerContext result = CompileScript(file);
            return ProcessResult(result, file);
        }

        private CompilerContext CompileScript(string file)
        {
            BooCompiler compiler = new BooCompiler();
            // Duck typing lets script calls on values of unknown type compile as late-bound
            // runtime calls instead of failing as errors.
            compiler.Parameters.Ducky = true;
            compiler.Parameters.Pipeline = new CompileToFile();
            compiler.Parameters.Input.Add(new FileInput(file));
            compiler.Parameters.OutputType = CompilerOutputType.Library;
            foreach (var reference in _references)
            {
                compiler.Parameters.References.Add(reference);
            }
            CompilerPipeline pipeline = compiler.Parameters.Pipeline;
            // Index 1 places the rewrite right after the pipeline's first step, so every later
            // step sees the new class instead of loose global statements.
            pipeline.Insert(1, new GlobalsToBaseClassExecute(_baseTypeName, _namespaces));
            return compiler.Run();
        }

        protected bool ProcessResult(CompilerContext result, string file)
        {
            string filename = Path.GetFileNameWithoutExtension(file);
            _result = result;
            // The type is looked up only when compilation succeeded; on errors _type keeps
            // whatever an earlier Load left there.
            if (result.Errors.Count == 0)
            {
                // "Sample.boo" becomes "Sample", which must match the class name the step copied
                // from the module. If no type has that name, GetType returns null and Load still
                // returns true.
                _type = _result.GeneratedAssembly.GetType(filename);
            }
            return result.Errors.Count == 0;
        }

        public Type GeneratedType
        {
            get
            {
                return _type;
            }
        }

        public CompilerContext Result
        {
            get
            {
                return _result;
            }
        }

        public List<Assembly> References
        {
            get
            {
                return _references;
            }
        }

        public StringCollection Namespaces
        {
            get
            {
                return _namespaces;
            }
        }

        public string BaseTypeName
        {
            get
            {
                return _baseTypeName;
            }
            set
            {
                _baseTypeName = value;
            }
        }

        public CompilerBootStrapping()
        {
            _references = new List<Assembly>();
            _namespaces = new StringCollection();
        }
    }

    [Serializable()]

    public class GlobalsToBaseClassExecute : AbstractCompilerStep
    {

        protected string _baseTypeName;

        protected StringCollection _namespaces;

        public GlobalsToBaseClassExecute()
        {
        }

        public GlobalsToBaseClassExecute(string baseTypeName, StringCollection namespaces)
        {
            _baseTypeName = baseTypeName;
            _namespaces = namespaces;
        }

        public override void Run()
        {
            // Only the first module is rewritten; CompileScript supplies exactly one input file.
            Boo.Lang.Compiler.Ast.Module m = CompileUnit.Modules[0];
            // The script's top-level statements become the body of Execute. Globals is then
            // replaced with an empty block so the statements are not compiled a second time as
            // module code.
            Method execute = new Method() { Name = "Execute", Body = m.Globals };
            m.Globals = new Block();
            ClassDefinition moduleClass = new ClassDefinition() { Name = m.Name };
            moduleClass.BaseTypes.Add(new SimpleTypeReference(_baseTypeName));
            moduleClass.Members.Add(execute);
            // Functions and types the script declared move into the class, so Execute can reach
            // them as members.
            foreach (var member in m.Members)
            {
                moduleClass.Members.Add(member);
            }
            foreach (var ns in _namespaces)
            {
                // Each configured namespace becomes an import, letting the script name those types
                // without qualification.
                m.Imports.Add(new Import() { Namespace = ns });
            }
            // After the rewrite, the module holds only the generated class.
            m.Members.Clear();
            m.Members.Add(moduleClass);
        }
    }
}
