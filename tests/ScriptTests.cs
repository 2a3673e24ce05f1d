/*
 * Exercises the script loader end to end. A sample script is loaded into a generated type, and the
 * console output of its Execute method is captured and matched. A script with a syntax error and a
 * missing file must both make Load return false, with errors naming the file, while a null path
 * must throw. A last test checks that each new Order takes the next Id.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Boo.Lang.Runtime;
using Xunit;

namespace Dsl.Demo.Tests
{
    public class ScriptTests
    {
        // Set up as ProgramModule.Main does.
        static CompilerBootStrapping NewLoader()
        {
            // The base type named here is the one checked at 407, where the generated type must
            // derive directly from object.
            CompilerBootStrapping loader = new CompilerBootStrapping() { BaseTypeName = "System.Object" };
            loader.References.Add(typeof(Order).Assembly);
            loader.Namespaces.Add("Dsl.Demo");
            return loader;
        }

        [Fact]
        public void SampleScriptPrintsOrdersOfItsAccount()
        {
            CompilerBootStrapping loader = NewLoader();
            Assert.True(loader.Load(Path.Combine(AppContext.BaseDirectory, "Sample.boo")));
            Assert.Equal("Sample", loader.GeneratedType.Name);
            Assert.Equal(typeof(object), loader.GeneratedType.BaseType);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The generated type exists only at run time, so Execute is called late-bound. The
                // finally block restores the console so that a failure cannot leave later tests
                // writing into this StringWriter.
                RuntimeServices.Invoke(Activator.CreateInstance(loader.GeneratedType), "Execute", new object[] { });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Expects lines such as "order 7 account 1001 limit 250", where \r? accepts Windows
            // line endings. Exactly two lines must match, and their ids must be consecutive, for
            // example 7 then 8.
            MatchCollection lines = Regex.Matches(output.ToString(), @"^order (\d+) account 1001 limit 250\r?$", RegexOptions.Multiline);
            Assert.Equal(2, lines.Count);
            Assert.Equal(int.Parse(lines[0].Groups[1].Value) + 1, int.Parse(lines[1].Groups[1].Value));
        }

        [Fact]
        public void BrokenOrMissingScriptGivesErrors()
        {
            string file = Path.Combine(Path.GetTempPath(), "Broken.boo");
            // The second line "order.Id = = 3" cannot be parsed, so the error text must contain
            // the path followed by "(2)".
            File.WriteAllText(file, "order = Order()\norder.Id = = 3\n");
            CompilerBootStrapping loader = NewLoader();
            Assert.False(loader.Load(file));
            Assert.Contains(file + "(2)", loader.Errors.ToString(true));
            Assert.Null(loader.GeneratedType);
            Assert.False(loader.Load(Path.Combine(Path.GetTempPath(), "Missing.boo")));
            Assert.Contains("Missing.boo", loader.Errors.ToString(true));
            // A null path throws, unlike a missing file, which only makes Load return false.
            Assert.Throws<ArgumentNullException>(() => loader.Load(null));
        }

        [Fact]
        public void OrderIdsRiseByOne()
        {
            Order first = new Order();
            Order second = new Order();
            Assert.Equal(first.Id + 1, second.Id);
        }
    }
}
