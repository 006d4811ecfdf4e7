using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Scripting
{
    public interface IPythonHost
    {
        ScriptScope CreateConsoleScope();
        object ExecuteExpression(string script, ScriptScope scope);
    }

    /// <summary>
    /// The program's Python engine (IronPython), with System.Linq loaded so that scripts can
    /// import its extensions, and the program's own assembly so that they can import its
    /// namespaces.
    /// </summary>
    public class PythonHost : IPythonHost
    {
        private readonly ScriptEngine engine;

        public PythonHost()
        {
            engine = Python.CreateEngine();
            engine.Runtime.LoadAssembly(typeof(Enumerable).Assembly);
            engine.Runtime.LoadAssembly(typeof(PythonHost).Assembly);
        }

        public ScriptScope CreateConsoleScope()
        {
            return engine.CreateScope();
        }

        /// <summary>
        /// Runs the script in the scope; when its last line is an expression, as in a console,
        /// that expression's value is the result.
        /// </summary>
        public object ExecuteExpression(string script, ScriptScope scope)
        {
            var lines = script.TrimEnd().Split('\n');
            var last = lines.Last();
            if (last.Length > 0 && !char.IsWhiteSpace(last[0]))
            {
                var expression = engine.CreateScriptSourceFromString(last, SourceCodeKind.Expression);
                try
                {
                    expression.Compile();
                }
                catch (SyntaxErrorException)
                {
                    expression = null;
                }
                if (expression != null)
                {
                    engine.CreateScriptSourceFromString(string.Join("\n", lines.Take(lines.Length - 1)), SourceCodeKind.Statements).Execute(scope);
                    return expression.Execute(scope);
                }
            }
            return engine.CreateScriptSourceFromString(script, SourceCodeKind.Statements).Execute(scope);
        }
    }
}
