/*
 * Entry point that compiles Sample.boo from the working directory and runs it. It references this
 * assembly and imports Dsl.Demo so the script can use Account and Order. On compile errors it
 * prints them and stops; otherwise it creates the generated class and calls its Execute.
 */
using System;
using System.Reflection;
using Boo.Lang;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Pipelines;
using Boo.Lang.Runtime;
using Dsl;

namespace Dsl.Demo
{
    [System.Runtime.CompilerServices.CompilerGlobalScope()]

    public sealed class ProgramModule
    {
        private ProgramModule()
        {
        }

        static void Main(string[] argv)
        {
            CompilerBootStrapping loader = new CompilerBootStrapping() { BaseTypeName = "System.Object" };
            loader.References.Add(Assembly.GetExecutingAssembly());
            loader.Namespaces.Add("Dsl.Demo");
            if (!loader.Load("Sample.boo"))
            {
                Console.WriteLine("Compilation errors:");
                Console.WriteLine(loader.Errors.ToString(true));
                // Waits for a key so the console output stays visible before the program exits.
                Console.ReadKey();
                return;
            }
            object script = Activator.CreateInstance(loader.GeneratedType);
            // Execute is called by name through the Boo runtime because the generated type is
            // known only at run time. It is given an empty argument list.
            Boo.Lang.Runtime.RuntimeServices.Invoke(script, "Execute", new object[] { });
            Console.ReadKey();
        }
    }
}
