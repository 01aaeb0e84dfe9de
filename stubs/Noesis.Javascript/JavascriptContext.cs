// Replaces Noesis.Javascript.JavascriptContext of Noesis.Javascript.dll (the V8 wrapper, not served by NuGet
// here): the script is run by Jint. Parameters are .NET objects the script reaches as globals (their public
// methods callable by name); TerminateExecution, from any thread, stops the running script at its next step.
using System;
using System.Threading;
using Jint;

namespace Noesis.Javascript
{
    public class JavascriptContext : IDisposable
    {
        private readonly CancellationTokenSource m_termination = new CancellationTokenSource();
        private readonly Engine m_engine;

        public JavascriptContext()
        {
            m_engine = new Engine(options => options.CancellationToken(m_termination.Token));
        }

        public void SetParameter(string name, object obj)
        {
            m_engine.SetValue(name, obj);
        }

        public object Run(string script)
        {
            return m_engine.Evaluate(script).ToObject();
        }

        public void TerminateExecution()
        {
            m_termination.Cancel();
        }

        public void Dispose()
        {
            // The token source stays usable: callers may still call TerminateExecution after Dispose.
            m_engine.Dispose();
        }
    }
}
