// Stand-in for the IronPython 1.x hosting API, which no registry serves: only the members that
// CyreNex.StdCalculator calls. All the work is handed on to IronPython 3.4.2 (NuGet package IronPython).
using System;
using Microsoft.Scripting.Hosting;

namespace IronPython.Hosting
{
    public class PythonEngine
    {
        internal static readonly ScriptEngine s_engine = Python.CreateEngine();
        private ScriptScope m_scope = s_engine.CreateScope();

        public object Import(string name)
        {
            s_engine.Execute("import " + name, m_scope);
            object module = m_scope.GetVariable(name.Split('.')[0]);
            if (name == "clr")
                return new IronPython.Modules.ClrModule(module);
            return module;
        }

        public object Evaluate(string expression)
        {
            return s_engine.Execute(expression, m_scope);
        }
    }
}

namespace IronPython.Modules
{
    public class ClrModule
    {
        private object m_module;

        internal ClrModule(object module)
        {
            m_module = module;
        }

        public void AddReferenceByPartialName(string name)
        {
            IronPython.Hosting.PythonEngine.s_engine.Operations.InvokeMember(m_module, "AddReferenceByPartialName", name);
        }
    }
}

namespace IronPython.Runtime
{
    public struct SymbolId
    {
        internal string m_name;
    }

    public static class SymbolTable
    {
        /// <summary>
        /// Here a SymbolId only carries the name string, and SetAttr and TryGetAttr look members up
        /// by that string; IronPython 1.x instead interns each name in a shared table and gives it
        /// a numeric id.
        /// </summary>
        public static SymbolId StringToId(string name)
        {
            SymbolId id = new SymbolId();
            id.m_name = name;
            return id;
        }
    }
}

namespace IronPython.Runtime.Operations
{
    public static class Ops
    {
        private static ObjectOperations Operations
        {
            get { return IronPython.Hosting.PythonEngine.s_engine.Operations; }
        }

        public static object GetDelegate(object callable, Type delegateType)
        {
            return Operations.ConvertTo(callable, delegateType);
        }

        public static void SetAttr(object context, object obj, SymbolId name, object value)
        {
            Operations.SetMember(obj, name.m_name, value);
        }

        public static bool TryGetAttr(object obj, SymbolId name, out object value)
        {
            return Operations.TryGetMember(obj, name.m_name, out value);
        }
    }
}
