/*
 * Turns a suite's C# expression text into a compiled static method and calls it. Each Evaluate
 * expands the token string, wraps the result in a SuiteExpression class with the listed usings and
 * typed parameters, and looks that source up in a process-wide cache before compiling. The
 * method's boxed result is then checked against T. References and Parameters must be filled before
 * the first Evaluate, since their contents are part of the source.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Garletor.Tools.Common;
using Microsoft.CSharp;

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// A C# expression from a suite, compiled when it is evaluated. Its text is a token string,
    /// expanded first. The Chainer's own assembly and System are always referenced.
    /// </summary>
    public class Expression<T>
    {
        private const string REPORT_COMPILE_ERROR = "The expression '{0}' could not be compiled: {1}";
        private const string REPORT_WRONG_TYPE = "The expression '{0}' gave '{1}', which is not of type {2}.";

        /// <summary>Compiled expressions by their source, so each is compiled once.</summary>
        private static readonly Dictionary<string, MethodInfo> compiled = new Dictionary<string, MethodInfo>();

        private readonly TokenString expression;

        public Expression(TokenString expression)
        {
            this.expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        /// <summary>Namespaces the expression uses, each with the assembly that holds it, if any.</summary>
        public ReferenceList References { get; } = new ReferenceList();

        /// <summary>Named, typed arguments of the expression, given in order to Evaluate.</summary>
        public ParameterList Parameters { get; } = new ParameterList();

        public class ReferenceList
        {
            /// <summary>
            /// Namespace to assembly path, or null when no assembly needs adding; adding a
            /// namespace again replaces its path.
            /// </summary>
            internal readonly IDictionary<string, string> Namespaces = new Dictionary<string, string>();

            public void Add(string nameSpace)
            {
                Add(nameSpace, null);
            }

            public void Add(string nameSpace, string assemblyPath)
            {
                Namespaces[nameSpace] = assemblyPath;
            }
        }

        public class ParameterList
        {
            /// <summary>
            /// Parameter name to type name, written as "type name" into the method signature.
            /// </summary>
            internal readonly IDictionary<string, string> Types = new Dictionary<string, string>();

            public void Add(string name, string typeName)
            {
                Types[name] = typeName;
            }
        }

        public T Evaluate(params object[] arguments)
        {
            // Expansion happens on every call, so different token values make different source and
            // a separate compilation.
            string text = expression.Expand();
            object result;
            try
            {
                // The static method is called with no target, and the arguments must match the
                // parameters in number and type.
                result = Compile(text).Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                // The reflection wrapper is removed so callers see the exception the expression
                // itself threw.
                throw e.InnerException;
            }
            // The result must be a T, or null when T can hold null: with T bool, "1 + 1" gives a
            // boxed int 2 and throws here, while with T string a null is returned.
            if (!(result is T) && !(result == null && default(T) == null))
            {
                throw new InvalidOperationException(string.Format(REPORT_WRONG_TYPE, text, result, typeof(T).FullName));
            }
            return (T)result;
        }

        private MethodInfo Compile(string text)
        {
            // Text "x > 3" with parameter x of type int gives "using System;" then "public static
            // class SuiteExpression { public static object Evaluate(int x) { return x > 3; } }".
            StringBuilder source = new StringBuilder("using System;\n");
            foreach (string nameSpace in References.Namespaces.Keys)
            {
                source.AppendFormat("using {0};\n", nameSpace);
            }
            source.AppendFormat("public static class SuiteExpression {{ public static object Evaluate({0}) {{ return {1}; }} }}",
                string.Join(", ", Parameters.Types.Select(p => p.Value + " " + p.Key)), text);
            // Lookup and compilation are both inside the lock, so two threads never compile the
            // same source twice or change the cache at once.
            lock (compiled)
            {
                // The key is the whole source with usings and parameters, so the same text with
                // other parameters compiles separately.
                if (!compiled.TryGetValue(source.ToString(), out MethodInfo method))
                {
                    CompilerParameters options = new CompilerParameters { GenerateInMemory = true };
                    options.ReferencedAssemblies.Add("System.dll");
                    options.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);
                    // Namespaces added without a path contribute only their using line.
                    options.ReferencedAssemblies.AddRange(References.Namespaces.Values.Where(path => !string.IsNullOrEmpty(path)).ToArray());
                    CompilerResults results;
                    using (CSharpCodeProvider compiler = new CSharpCodeProvider())
                    {
                        results = compiler.CompileAssemblyFromSource(options, source.ToString());
                    }
                    if (results.Errors.HasErrors)
                    {
                        // Warnings are left out; only the error texts are joined into the message.
                        throw new InvalidOperationException(string.Format(REPORT_COMPILE_ERROR, text,
                            string.Join(" ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText))));
                    }
                    // The class and method names match those written into the source above.
                    method = results.CompiledAssembly.GetType("SuiteExpression").GetMethod("Evaluate");
                    compiled[source.ToString()] = method;
                }
                return method;
            }
        }

        public override string ToString()
        {
            return expression.ToString();
        }
    }
}
