// Stand-in for the Boo compiler, which no package registry here serves: the members src/ calls,
// a parser for a small part of Boo, and an emitter whose methods run their statements late-bound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Runtime;

namespace Boo.Lang
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}

namespace Boo.Lang.Runtime
{
    public static class RuntimeServices
    {
        public static object Coerce(object value, Type toType)
        {
            return value == null || toType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, toType);
        }

        /// <summary>
        /// Takes the first public method whose name and argument count match and coerces each
        /// argument to that method's parameter type, so same-arity overloads are not resolved by
        /// argument type as Boo's runtime dispatch does.
        /// </summary>
        public static object Invoke(object target, string name, object[] args)
        {
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(target.GetType().Name, name);
            ParameterInfo[] parameters = method.GetParameters();
            return method.Invoke(target, args.Select((a, i) => Coerce(a, parameters[i].ParameterType)).ToArray());
        }
    }
}

namespace Boo.Lang.Compiler
{
    public enum CompilerOutputType
    {
        Library
    }

    public class CompilerParameters
    {
        public bool Ducky { get; set; }
        public CompilerPipeline Pipeline { get; set; }
        public List<FileInput> Input { get; } = new List<FileInput>();
        public CompilerOutputType OutputType { get; set; }
        public List<Assembly> References { get; } = new List<Assembly>();
    }

    public record CompilerError(string File, int Line, string Message)
    {
        public override string ToString() => File == null ? Message : $"{File}({Line}): {Message}";
    }

    public class CompilerErrorCollection : List<CompilerError>
    {
        public string ToString(bool verbose) => string.Join(Environment.NewLine, this);
    }

    public class CompilerContext(CompilerParameters parameters)
    {
        public CompilerParameters Parameters { get; } = parameters;
        public CompileUnit CompileUnit { get; } = new CompileUnit();
        public CompilerErrorCollection Errors { get; } = new CompilerErrorCollection();
        public Assembly GeneratedAssembly { get; set; }
    }

    public class CompilerPipeline : List<AbstractCompilerStep>
    {
        public void Run(CompilerContext context)
        {
            foreach (AbstractCompilerStep step in this)
            {
                step.Context = context;
                try
                {
                    step.Run();
                }
                catch (Exception e)
                {
                    context.Errors.Add(new CompilerError(null, 0, e.Message));
                }
                if (context.Errors.Count > 0) return;
            }
        }
    }

    public class BooCompiler
    {
        public CompilerParameters Parameters { get; } = new CompilerParameters();

        public CompilerContext Run()
        {
            CompilerContext context = new CompilerContext(Parameters);
            Parameters.Pipeline.Run(context);
            return context;
        }
    }
}

namespace Boo.Lang.Compiler.IO
{
    public record FileInput(string Name);
}

namespace Boo.Lang.Compiler.Pipelines
{
    /// <summary>
    /// This runs only parsing and in-memory emitting and never writes a file, whereas Boo's
    /// pipeline of this name runs many more steps, such as type resolution, and saves the assembly
    /// to disk.
    /// </summary>
    public class CompileToFile : CompilerPipeline
    {
        public CompileToFile()
        {
            Add(new ParseScripts());
            Add(new EmitAssembly());
        }
    }
}

namespace Boo.Lang.Compiler.Steps
{
    public abstract class AbstractCompilerStep
    {
        public CompilerContext Context { get; set; }
        public CompileUnit CompileUnit => Context.CompileUnit;

        public abstract void Run();
    }

    public class ParseScripts : AbstractCompilerStep
    {
        static readonly Regex Token = new Regex(@"(?<n>\d+)|(?<i>[A-Za-z_]\w*)|""(?<s>[^""]*)""|'(?<s>[^']*)'|\S");

        Match[] _tokens;

        int _next;

        /// <summary>
        /// Unlike Boo's parser for the whole language, this reads each line on its own as one
        /// global statement: print, an assignment to a name or property, or an expression built
        /// from integer and string literals, names, member access and calls. It never produces
        /// classes, methods or imports, and a line that fails to parse adds an error with its
        /// one-based line number, after which parsing goes on.
        /// </summary>
        public override void Run()
        {
            foreach (FileInput input in Context.Parameters.Input)
            {
                Ast.Module module = new Ast.Module() { Name = Path.GetFileNameWithoutExtension(input.Name) };
                string[] lines = File.ReadAllLines(input.Name);
                for (int i = 0; i < lines.Length; i++)
                {
                    // A '#' token starts a comment; inside a string literal it is part of that token.
                    _tokens = Token.Matches(lines[i]).TakeWhile(t => t.Value != "#").ToArray();
                    _next = 0;
                    try
                    {
                        if (_tokens.Length > 0) module.Globals.Statements.Add(ParseStatement());
                    }
                    catch
                    {
                        Context.Errors.Add(new CompilerError(input.Name, i + 1, "cannot read: " + lines[i].Trim()));
                    }
                }
                CompileUnit.Modules.Add(module);
            }
        }

        Expression ParseStatement()
        {
            if (Accept("print")) return new PrintExpression(ParseArguments(() => _next == _tokens.Length));
            Expression statement = ParseExpression();
            if (Accept("="))
            {
                if (statement is not (ReferenceExpression or MemberReferenceExpression)) throw new FormatException();
                statement = new AssignExpression(statement, ParseExpression());
            }
            return _next == _tokens.Length ? statement : throw new FormatException();
        }

        List<Expression> ParseArguments(Func<bool> atEnd)
        {
            List<Expression> arguments = new List<Expression>();
            while (!atEnd())
            {
                if (arguments.Count > 0 && !Accept(",")) throw new FormatException();
                arguments.Add(ParseExpression());
            }
            return arguments;
        }

        Expression ParseExpression()
        {
            Match token = Take();
            Expression e = token.Groups["n"].Success ? new LiteralExpression(int.Parse(token.Value))
                : token.Groups["s"].Success ? new LiteralExpression(token.Groups["s"].Value)
                : new ReferenceExpression(Name(token));
            while (true)
            {
                if (Accept(".")) e = new MemberReferenceExpression(e, Name(Take()));
                else if (Accept("(")) e = new MethodInvocationExpression(e, ParseArguments(() => Accept(")")));
                else return e;
            }
        }

        static string Name(Match token) => token.Groups["i"].Success ? token.Value : throw new FormatException();

        Match Take() => _next < _tokens.Length ? _tokens[_next++] : throw new FormatException();

        bool Accept(string text)
        {
            if (_next == _tokens.Length || _tokens[_next].Value != text) return false;
            _next++;
            return true;
        }
    }

    // The emitted methods call back into their bodies by index.
    public class EmitAssembly : AbstractCompilerStep
    {
        /// <summary>
        /// Boo compiles method bodies to IL, but here each one is kept as a closure that interprets
        /// its AST late-bound with a fresh Scope on every call. The list is static and only grows,
        /// so an index baked into emitted IL stays valid for later compilations in the same
        /// process.
        /// </summary>
        static readonly List<Action> Bodies = new List<Action>();

        public static void RunBody(int index) => Bodies[index]();

        public override void Run()
        {
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Script"), AssemblyBuilderAccess.Run);
            ModuleBuilder module = assembly.DefineDynamicModule("Script");
            foreach (Ast.Module m in CompileUnit.Modules)
            {
                // A full type name, else a type in the references under the module's imported namespaces.
                Func<string, Type> findType = name => Type.GetType(name) ?? m.Imports.Select(i => i.Namespace + "." + name).Prepend(name)
                    .SelectMany(n => Context.Parameters.References.Select(a => a.GetType(n))).FirstOrDefault(t => t != null);
                foreach (ClassDefinition definition in m.Members.OfType<ClassDefinition>())
                {
                    string baseName = definition.BaseTypes[0].Name;
                    Type baseType = findType(baseName) ?? throw new TypeLoadException("unknown type " + baseName);
                    TypeBuilder type = module.DefineType(definition.Name, TypeAttributes.Public, baseType);
                    type.DefineDefaultConstructor(MethodAttributes.Public);
                    foreach (Method method in definition.Members.OfType<Method>())
                    {
                        // Every method emitted here is public, returns void and takes no
                        // parameters, whatever the script declares.
                        ILGenerator il = type.DefineMethod(method.Name, MethodAttributes.Public, typeof(void), Type.EmptyTypes).GetILGenerator();
                        il.Emit(OpCodes.Ldc_I4, Bodies.Count);
                        il.Emit(OpCodes.Call, typeof(EmitAssembly).GetMethod(nameof(RunBody)));
                        il.Emit(OpCodes.Ret);
                        Block body = method.Body;
                        Bodies.Add(() =>
                        {
                            Scope scope = new Scope(findType);
                            body.Statements.ForEach(s => s.Evaluate(scope));
                        });
                    }
                    type.CreateType();
                }
            }
            Context.GeneratedAssembly = assembly;
        }
    }
}

namespace Boo.Lang.Compiler.Ast
{
    public class CompileUnit
    {
        public List<Module> Modules { get; } = new List<Module>();
    }

    public class TypeMember
    {
        public string Name { get; set; }
    }

    public class Module
    {
        public string Name { get; set; }
        public Block Globals { get; set; } = new Block();
        public List<TypeMember> Members { get; } = new List<TypeMember>();
        public List<Import> Imports { get; } = new List<Import>();
    }

    public class Import
    {
        public string Namespace { get; set; }
    }

    public record SimpleTypeReference(string Name);

    public class ClassDefinition : TypeMember
    {
        public List<SimpleTypeReference> BaseTypes { get; } = new List<SimpleTypeReference>();
        public List<TypeMember> Members { get; } = new List<TypeMember>();
    }

    public class Method : TypeMember
    {
        public Block Body { get; set; }
    }

    public class Block
    {
        public List<Expression> Statements { get; } = new List<Expression>();
    }

    public class Scope(Func<string, Type> findType) : Dictionary<string, object>
    {
        public Func<string, Type> FindType { get; } = findType;
    }

    public abstract class Expression
    {
        public abstract object Evaluate(Scope scope);

        public virtual void Assign(Scope scope, object value) => throw new NotSupportedException();

        // A call on a type constructs it.
        public virtual object Call(Scope scope, object[] args)
        {
            return Evaluate(scope) is Type type ? Activator.CreateInstance(type, args) : throw new InvalidOperationException("not callable");
        }
    }

    public class LiteralExpression(object value) : Expression
    {
        public override object Evaluate(Scope scope) => value;
    }

    // A name is a local, else a type.
    public class ReferenceExpression(string name) : Expression
    {
        public override object Evaluate(Scope scope)
        {
            return scope.TryGetValue(name, out object value) ? value : scope.FindType(name) ?? throw new MissingMemberException("unknown name " + name);
        }

        public override void Assign(Scope scope, object value) => scope[name] = value;
    }

    public class MemberReferenceExpression(Expression target, string name) : Expression
    {
        public override object Evaluate(Scope scope)
        {
            object owner = target.Evaluate(scope);
            return Property(owner).GetValue(owner);
        }

        public override void Assign(Scope scope, object value)
        {
            object owner = target.Evaluate(scope);
            PropertyInfo property = Property(owner);
            property.SetValue(owner, RuntimeServices.Coerce(value, property.PropertyType));
        }

        public override object Call(Scope scope, object[] args) => RuntimeServices.Invoke(target.Evaluate(scope), name, args);

        PropertyInfo Property(object owner) => owner.GetType().GetProperty(name) ?? throw new MissingMemberException(owner.GetType().Name, name);
    }

    public class MethodInvocationExpression(Expression target, List<Expression> arguments) : Expression
    {
        public override object Evaluate(Scope scope) => target.Call(scope, arguments.Select(a => a.Evaluate(scope)).ToArray());
    }

    public class AssignExpression(Expression left, Expression right) : Expression
    {
        public override object Evaluate(Scope scope)
        {
            object value = right.Evaluate(scope);
            left.Assign(scope, value);
            return value;
        }
    }

    public class PrintExpression(List<Expression> arguments) : Expression
    {
        public override object Evaluate(Scope scope)
        {
            Console.WriteLine(string.Join(" ", arguments.Select(a => a.Evaluate(scope))));
            return null;
        }
    }
}
