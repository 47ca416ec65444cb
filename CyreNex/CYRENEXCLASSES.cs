/*
 * Spreads calculation work over remote machines through .NET Remoting. GarrodexManagerObj is a
 * long-lived remotable registry: machines announce themselves by ping, stale entries expire
 * lazily, and a round-robin cursor hands out "machine@index" slot names; its ping reply also
 * reports when the Library folder last changed. On the worker side, StdCalculator loads a
 * calculation type from an assembly or an IronPython module and runs its Calculate,
 * RemoteCalculator obtains such an object on a given host, and GarrodexPingObj lets callers tell
 * whether they still reach the same host instance. CalcThread drives one slot: on a pool thread it
 * sets up one ping proxy per host through the shared InfosMachine0 and obtains a calculator, then
 * chains asynchronous Calculate calls, each completion storing a result in a CalcItem and fetching
 * the next item from CalcArray until none remain or the slot aborts.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Contexts;
using System.Reflection;
using System.Xml;
using System.Resources;
using System.Collections.Generic;


namespace CyreNex
{
    /// <summary>
    /// Registry of compute machines kept both as a linked list, whose order drives round-robin
    /// handout, and as a name-keyed index to the same nodes; every public member takes the object's
    /// monitor, so calls arriving on remoting threads are serialized. No timer expires entries: a
    /// machine whose last ping is older than wait_remove is unlinked when a lookup or handout
    /// reaches it.
    /// </summary>
    public class GarrodexManagerObj : MarshalByRefObject
    {
        /// <summary>
        /// Round-robin cursor on the machine whose slots are handed out next, paired with
        /// m_currentProc. Removals may leave it null; each handout method resets a null cursor to
        /// the list head.
        /// </summary>
        private LinkedListNode<GMachine> m_currentMachine = null;
        /// <summary>
        /// Age in ticks after which a machine without a ping counts as gone; 300 seconds unless the
        /// config file sets wait_remove in seconds.
        /// </summary>
        private long wait_remove = 300 * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Tick time of the last Library folder scan; 0 means none yet, which forces a scan on the
        /// first ping.
        /// </summary>
        private long last_test_library = 0;
        /// <summary>
        /// Minimum ticks between two Library scans triggered by pingMachine.
        /// </summary>
        private long test_library = 300 * TimeSpan.TicksPerSecond;

        /// <summary>
        /// Tick time of the last detected Library change; stays 0 if the folder did not exist at
        /// construction and no change has been seen since.
        /// </summary>
        private long m_LastModifLibrary = 0;
        private string library_path = "";
        /// <summary>
        /// Maps each file name seen in the Library folder to its last write time, so scans can
        /// detect new and rewritten files.
        /// </summary>
        private SortedList slLibFiles = new SortedList();
        private SortedList m_Machines = new SortedList();
        /// <summary>
        /// The lock matters because pingMachine returns this value while scans and the constructor
        /// set it; Monitor is reentrant, so the calls made from inside pingMachine, which already
        /// holds the lock, do not deadlock.
        /// </summary>
        public long LastModifLibrary
        {
            get { Monitor.Enter(this); long tmp = m_LastModifLibrary; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_LastModifLibrary = value; Monitor.Exit(this); }
        }

        /// <summary>
        /// Compares the Library folder with slLibFiles: a new name or a changed last write time
        /// updates the stored entry and stamps LastModifLibrary with the current time. Files that
        /// vanished are dropped from slLibFiles afterwards, but a removal alone does not change
        /// LastModifLibrary. A file system error is traced and ends the scan, leaving the list
        /// partly updated.
        /// </summary>
        private void testModifLibrary()
        {
            bool modifFound = false;
            if (Directory.Exists(library_path))
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(library_path);
                    foreach (FileInfo fileInfo in dirInfo.GetFiles())
                    {
                        int ind = slLibFiles.IndexOfKey(fileInfo.Name);
                        if (ind < 0)
                        {
                            modifFound = true;
                            slLibFiles.Add(fileInfo.Name, fileInfo.LastWriteTime);
                        }
                        else
                        {
                            DateTime dt = (DateTime)slLibFiles.GetByIndex(ind);
                            if (dt != fileInfo.LastWriteTime)
                            {
                                modifFound = true;
                                slLibFiles.SetByIndex(ind, fileInfo.LastWriteTime);
                            }
                        }
                    }
                    // Only the assignment below depends on modifFound; the block after it runs on
                    // every scan.
                    if (modifFound)
                        LastModifLibrary = DateTime.Now.Ticks;
                    {
                        // Names are collected first and removed afterwards because a SortedList
                        // cannot be changed while its key list is being enumerated.
                        ArrayList toRemove = new ArrayList();
                        foreach (string fileName in slLibFiles.GetKeyList())
                            if (!File.Exists(Path.Combine(library_path, fileName)))
                                toRemove.Add(fileName);
                        foreach (string fileName in toRemove)
                            slLibFiles.Remove(fileName);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Msg(ex.Message);
                    modifFound = false;
                }
            }

        }
        /// <summary>
        /// Snapshots the Library folder and reads two timeouts, in seconds, from the appSettings of
        /// GarrodexManager.exe.config. A value that does not parse falls back to 300 seconds; a
        /// missing or unreadable config file lands in the outer catch, which sets both to 300
        /// seconds while keeping any snapshot already taken. For example value="60" gives 60 ×
        /// 10,000,000 = 600,000,000 ticks.
        /// </summary>
        public GarrodexManagerObj()
            : base()
        {
            try
            {
                // The Library folder is looked for in the application base directory.
                library_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library");
                if (Directory.Exists(library_path))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(library_path);
                    foreach (FileInfo fileInfo in dirInfo.GetFiles())
                        slLibFiles.Add(fileInfo.Name, fileInfo.LastWriteTime);
                    // Stamps the library time at startup, so pingMachine replies carry a nonzero
                    // library time from the start whenever the folder exists.
                    LastModifLibrary = DateTime.Now.Ticks;
                }
                string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarrodexManager.exe.config");
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filename);
                    {
                        XmlNode node = doc.DocumentElement;
                        {
                            // The XPath picks add elements whose key is wait_remove and only the
                            // first is used; if there is none the field keeps its initial 300
                            // seconds.
                            XmlNodeList nl = node.SelectNodes("/configuration/appSettings/add[@key=\"wait_remove\"]");
                            {
                                string waitRemoveValue;
                                if (nl.Count > 0)
                                {
                                    waitRemoveValue = nl[0].Attributes["value"].Value;
                                    try
                                    {
                                        wait_remove = long.Parse(waitRemoveValue) * TimeSpan.TicksPerSecond;
                                    }
                                    catch (Exception)
                                    {
                                        wait_remove = 300 * TimeSpan.TicksPerSecond;
                                    }
                                }
                                nl = node.SelectNodes("/configuration/appSettings/add[@key=\"test_library\"]");
                                {
                                    string testLibraryValue;
                                    if (nl.Count > 0)
                                    {
                                        testLibraryValue = nl[0].Attributes["value"].Value;
                                        try
                                        {
                                            test_library = long.Parse(testLibraryValue) * TimeSpan.TicksPerSecond;
                                        }
                                        catch (Exception)
                                        {
                                            test_library = 300 * TimeSpan.TicksPerSecond;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
                wait_remove = 300 * TimeSpan.TicksPerSecond;
                test_library = 300 * TimeSpan.TicksPerSecond;
            }
        }

        /// <summary>
        /// Name index into m_machineList; both are changed together so each list node has one
        /// dictionary entry under its machine name.
        /// </summary>
        private SortedDictionary<string, LinkedListNode<GMachine>> m_machineDict = new SortedDictionary<string, LinkedListNode<GMachine>>();
        private LinkedList<GMachine> m_machineList = new LinkedList<GMachine>();
        /// <summary>
        /// 1-based index of the next slot to hand out on the cursor machine; reset to 1 whenever
        /// the cursor moves.
        /// </summary>
        private int m_currentProc = 1;

        /// <summary>
        /// Lists every slot of every live machine as "name@index", index from 1 to its proc count,
        /// e.g. a machine "A" with 2 procs yields "A@1" and "A@2". The round-robin cursor only
        /// moves when it has to skip a machine removed here as stale. On an exception the names
        /// collected so far are returned.
        /// </summary>
        public ArrayList getAllProcs()
        {
            Monitor.Enter(this);
            ArrayList rez = null;
            try
            {
                rez = new ArrayList();

                long date = DateTime.Now.Ticks;

                LinkedListNode<GMachine> node = m_machineList.First;
                LinkedListNode<GMachine> nodeToRemove = null;
                GMachine info;
                while (node != null)
                {
                    info = node.Value;
                    // Live if pinged within wait_remove ticks; otherwise the else branch unlinks
                    // it.
                    if (date - info.m_lastPing < wait_remove)
                    {
                        // A machine whose keywords are exactly "X" stays registered and alive but
                        // offers no slots.
                        if (info.m_keyWords != "X")
                        {
                            for (int i = 1; i <= info.m_nbProcs; i++)
                                rez.Add(string.Format("{0}@{1}", info.m_machineName, i));
                        }
                        node = node.Next;
                    }
                    else
                    {
                        nodeToRemove = node;
                        node = node.Next;
                        // The cursor must not keep pointing at an unlinked node, so it moves to
                        // the following machine, or to null at the list end.
                        if (m_currentMachine == nodeToRemove)
                        {
                            m_currentMachine = node;
                            m_currentProc = 1;
                        }
                        m_machineDict.Remove(nodeToRemove.Value.m_machineName);
                        m_machineList.Remove(nodeToRemove);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);

            return rez;
        }

        /// <summary>
        /// Hands out up to n slot names round-robin, resuming at the cursor left by the previous
        /// call so repeated calls spread work over all machines. Example with A (2 procs) then B
        /// (3), cursor on A slot 1, n = 3: returns A@1, A@2, B@1 and leaves the cursor on B slot 2;
        /// a second call with n = 3 returns B@2, B@3, then wraps to A@1. An n of zero or less, or
        /// an empty registry, yields an empty list.
        /// </summary>
        public ArrayList getNProcs(int n)
        {
            Monitor.Enter(this);
            ArrayList rez = null;
            try
            {
                rez = new ArrayList();

                long date = DateTime.Now.Ticks;

                if (m_currentMachine == null)
                {
                    m_currentMachine = m_machineList.First;
                    m_currentProc = 1;
                }
                // mStop marks where this lap began and the loop ends on coming back to it, so one
                // call never hands out a machine twice, and slots before the starting index on the
                // starting machine wait for a later call.
                LinkedListNode<GMachine> mStop = m_currentMachine;
                bool bFirst = true;

                int nbReturned = 0;
                LinkedListNode<GMachine> nodeToRemove = null;

                // bFirst lets the first pass run although the cursor still equals mStop.
                while ((m_currentMachine != mStop || bFirst) && nbReturned < n && m_currentMachine != null)
                {
                    bFirst = false;
                    {
                        GMachine info = m_currentMachine.Value;
                        if (date - info.m_lastPing < wait_remove)
                        {
                            if (info.m_keyWords != "X")
                            {
                                // Emits slots from the cursor index, stopping early once n names
                                // are out; the index then points at the first slot not yet given.
                                while (m_currentProc <= info.m_nbProcs)
                                {
                                    rez.Add(string.Format("{0}@{1}", info.m_machineName, m_currentProc));
                                    nbReturned++;
                                    m_currentProc++;
                                    if (nbReturned >= n)
                                        break;
                                }
                                // The inner loop only exits with nbReturned below n after the
                                // index passed the proc count, so this moves on exactly when the
                                // machine is exhausted, including when the n-th name was its last
                                // slot.
                                if (nbReturned < n || m_currentProc > info.m_nbProcs)
                                {
                                    m_currentMachine = m_currentMachine.Next;
                                    m_currentProc = 1;
                                }
                            }
                            else
                            {
                                m_currentMachine = m_currentMachine.Next;
                                m_currentProc = 1;
                            }
                        }
                        else
                        {
                            // A stale cursor machine is unlinked from both structures and the
                            // cursor moves past it before the wrap check below.
                            nodeToRemove = m_currentMachine;
                            m_currentMachine = m_currentMachine.Next;
                            m_currentProc = 1;
                            m_machineDict.Remove(nodeToRemove.Value.m_machineName);
                            m_machineList.Remove(nodeToRemove);
                        }
                    }
                    // Wraps from the list end to the head; null remains only when the list became
                    // empty, which ends the loop.
                    if (m_currentMachine == null)
                    {
                        m_currentMachine = m_machineList.First;
                        m_currentProc = 1;
                    }
                    // If the lap's start machine was just removed, the lap restarts at the new
                    // cursor so the loop still has a stop point that is in the list.
                    if (mStop == nodeToRemove)
                    {
                        mStop = m_currentMachine;
                        bFirst = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);

            return rez;
        }

        public ArrayList get1Machine(string machineName)
        {
            Monitor.Enter(this);
            ArrayList rez = null;
            try
            {
                rez = new ArrayList();

                long date = DateTime.Now.Ticks;

                LinkedListNode<GMachine> node = null;
                LinkedListNode<GMachine> nextNode = null;
                GMachine info;
                if (m_machineDict.TryGetValue(machineName, out node))
                {
                    if (m_currentMachine == null)
                    {
                        m_currentMachine = m_machineList.First;
                        m_currentProc = 1;
                    }
                    // The cursor is moved off the requested node first, so relinking that node
                    // below cannot leave the cursor on it.
                    if (m_currentMachine == node)
                    {
                        m_currentMachine = node.Next;
                        if (m_currentMachine == null)
                            m_currentMachine = m_machineList.First;
                        m_currentProc = 1;
                    }

                    info = node.Value;
                    if (date - info.m_lastPing < wait_remove)
                    {
                        rez.Add(info.m_machineName);
                        if (m_currentMachine != node && m_currentMachine != null)
                        {
                            m_machineList.Remove(node);
                            // Remove then AddBefore relink the same node object, so the dictionary
                            // entry still points at it.
                            m_machineList.AddBefore(m_currentMachine, node);
                        }
                    }
                    else
                    {
                        // Next is read before Remove, which detaches the node and clears its Next.
                        nextNode = node.Next;
                        m_machineDict.Remove(node.Value.m_machineName);
                        m_machineList.Remove(node);
                        if (m_currentMachine == node)
                        {
                            m_currentMachine = nextNode;
                            m_currentProc = 1;
                        }
                        if (m_currentMachine == null)
                        {
                            m_currentMachine = m_machineList.First;
                            m_currentProc = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);

            return rez;
        }

        /// <summary>
        /// Per-machine record: name, slot count, keywords and tick time of the last ping.
        /// </summary>
        internal class GMachine
        {
            internal string m_machineName = "";
            internal int m_nbProcs;
            internal string m_keyWords = "";
            internal long m_lastPing;
        }
        /// <summary>
        /// Registers a machine or, if the name is known, refreshes its keywords and ping time; the
        /// proc count of a known machine is not changed. A new machine is linked right after the
        /// cursor, so the cursor reaches it once the current machine is done, or appended when
        /// there is no cursor.
        /// </summary>
        public void addMachine(string machineName, int nbProcs, string keywords)
        {
            Monitor.Enter(this);
            try
            {
                LinkedListNode<GMachine> node = null;
                GMachine info = null;
                if (!m_machineDict.TryGetValue(machineName, out node))
                {
                    info = new GMachine();
                    info.m_machineName = machineName;
                    info.m_nbProcs = nbProcs;
                    info.m_keyWords = keywords;
                    info.m_lastPing = DateTime.Now.Ticks;
                    node = new LinkedListNode<GMachine>(info);
                    if (m_currentMachine != null)
                        m_machineList.AddAfter(m_currentMachine, node);
                    else
                        m_machineList.AddLast(node);
                    m_machineDict.Add(machineName, node);
                }
                else
                {
                    node.Value.m_keyWords = keywords;
                    node.Value.m_lastPing = DateTime.Now.Ticks;
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Unregisters a machine by name; unknown names are ignored. If it was the cursor, the
        /// cursor moves to the next machine and may become null at the list end, which the handout
        /// methods then reset to the head.
        /// </summary>
        public void removeMachine(string machineName)
        {
            Monitor.Enter(this);
            try
            {
                LinkedListNode<GMachine> node = null;
                if (m_machineDict.TryGetValue(machineName, out node))
                {
                    if (m_currentMachine == node)
                    {
                        m_currentMachine = node.Next;
                        m_currentProc = 1;
                    }
                    m_machineList.Remove(node);
                    m_machineDict.Remove(machineName);
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Heartbeat from a machine: the same registration as addMachine, plus at most one Library
        /// scan per test_library interval, the first ping always scanning. Returns the tick time of
        /// the last Library change so the caller can compare it with the value it got before and
        /// notice new or rewritten files.
        /// </summary>
        public long pingMachine(string machineName, int nbProcs, string keywords)
        {
            Monitor.Enter(this);
            try
            {
                LinkedListNode<GMachine> node = null;
                GMachine info = null;
                if (!m_machineDict.TryGetValue(machineName, out node))
                {
                    info = new GMachine();
                    info.m_machineName = machineName;
                    info.m_nbProcs = nbProcs;
                    info.m_keyWords = keywords;
                    info.m_lastPing = DateTime.Now.Ticks;
                    node = new LinkedListNode<GMachine>(info);
                    if (m_currentMachine != null)
                        m_machineList.AddAfter(m_currentMachine, node);
                    else
                        m_machineList.AddLast(node);
                    m_machineDict.Add(machineName, node);
                }
                else
                {
                    node.Value.m_keyWords = keywords;
                    node.Value.m_lastPing = DateTime.Now.Ticks;
                }
                // With test_library at 300 seconds, a scan at time T blocks further scans until a
                // ping arrives at T plus 300 seconds or later.
                if (last_test_library == 0 || DateTime.Now.Ticks - last_test_library >= test_library)
                {
                    last_test_library = DateTime.Now.Ticks;
                    testModifLibrary();
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            Monitor.Exit(this);
            return LastModifLibrary;
        }

        public override object InitializeLifetimeService()
        {
            // obj will never expire
            return null;
        }
    }

    /// <summary>
    /// Remotable object whose Ping answers with the tick time this instance was constructed, a
    /// value fixed for its lifetime. A caller that recorded an earlier answer and now gets another
    /// one is talking to a different instance; InfosMachine0.PingThread flags such hosts ToRemove.
    /// </summary>
    public class GarrodexPingObj : MarshalByRefObject
    {
        private long m_loadedTime;
        public long LoadedTime
        {
            get { Monitor.Enter(this); long tmp = m_loadedTime; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_loadedTime = value; Monitor.Exit(this); }
        }

        public GarrodexPingObj()
            : base()
        {
            LoadedTime = DateTime.Now.Ticks;
        }

        public long Ping()
        {
            return LoadedTime;
        }

        public override object InitializeLifetimeService()
        {
            // obj will never expire
            return null;
        }

    }
    /// <summary>
    /// Remotable base for calculation objects: Calculate takes an opaque parameter object and
    /// returns an opaque result, and m_data holds initialization data. TYPECALC selects how
    /// StdCalculator and RemoteCalculator build the object.
    /// </summary>
    public abstract class Calculator : MarshalByRefObject
    {
        public object m_data;
        public enum TYPECALC
        {
            Standard = 0
            ,IronPython = 1
            ,NonStandard = 2
        };
        public abstract object Calculate(object pmts);
    };

    /// <summary>
    /// Non-remotable base with the shape StdCalculator's Standard path expects: a constructor
    /// taking the initialization data as its single argument, kept in m_data, and a public
    /// Calculate taking one object.
    /// </summary>
    public abstract class Std0Calculator
    {
        public object m_data;
        public Std0Calculator()
            : base()
        {
        }
        public Std0Calculator(object dataIni)
            : base()
        {
            m_data = dataIni;
        }
        public abstract object Calculate(object pmts);
    };
    /// <summary>
    /// Remotable adapter around a calculation object that is not itself a Calculator: a reflected
    /// .NET type or an IronPython object. The field Calculator holds the instance and CalculateD
    /// the means of calling its Calculate, a MethodInfo or a delegate depending on m_type.
    /// </summary>
    public class StdCalculator : Calculator
    {
        private Calculator.TYPECALC m_type;
        private object Calculator;
        private object CalculateD;

        private object pmtF;//parameter of the function in thread
        private object resF;//result of the function in thread

        /// <summary>
        /// Builds the wrapped object once so later Calculate calls only invoke it. Standard loads
        /// AssemblyName plus ".dll" from the application base folder and creates TypeName with
        /// case-insensitive lookup, passing dataIni to its constructor. IronPython imports the
        /// module AssemblyName, evaluates TypeName to a callable and calls it with no arguments.
        /// NonStandard sets nothing, and an IronPython failure clears both fields, so Calculate
        /// then returns null.
        /// </summary>
        public StdCalculator(string AssemblyName, string TypeName, object dataIni, Calculator.TYPECALC typCalc)
        {
            m_type = typCalc;
            string curPath = AppDomain.CurrentDomain.BaseDirectory;
            switch (m_type)
            {
                case TYPECALC.Standard:
                    {
                        Assembly assembly = Assembly.LoadFrom(Path.Combine(curPath, AssemblyName + ".dll"));
                        Calculator = assembly.CreateInstance(TypeName
                            , true
                            , BindingFlags.Instance | BindingFlags.Public
                            , null
                            , new object[] { dataIni }
                            , null
                            , null);
                        // Keeps the public Calculate method for CalculateF to invoke by
                        // reflection; GetMethod by name throws AmbiguousMatchException if the type
                        // has overloads of it.
                        CalculateD = assembly.GetType(TypeName).GetMethod("Calculate");
                    }
                    break;
                case TYPECALC.IronPython:
                    {
                        AppDomain domain = AppDomain.CurrentDomain;

                        // Locks the AppDomain object so only one constructor at a time creates or
                        // fetches the shared engine and adds references to it.
                        Monitor.Enter(domain);
                        try
                        {
                            IronPython.Hosting.PythonEngine engine = null;
                            IronPython.Modules.ClrModule clr = null;
                            {
                                try
                                {
                                    // Engine and clr module are cached in AppDomain data slots, so
                                    // every StdCalculator in this domain shares one IronPython
                                    // engine; the first one creates and stores both.
                                    object enginelocal = AppDomain.CurrentDomain.GetData("pythonengine");
                                    object clrlocal = AppDomain.CurrentDomain.GetData("clrmodule");
                                    if (enginelocal == null || clrlocal == null)
                                    {
                                        engine = new IronPython.Hosting.PythonEngine();
                                        clr = (IronPython.Modules.ClrModule)engine.Import("clr");
                                        AppDomain.CurrentDomain.SetData("pythonengine", engine);
                                        AppDomain.CurrentDomain.SetData("clrmodule", clr);
                                    }
                                    else
                                    {
                                        engine = (IronPython.Hosting.PythonEngine)enginelocal;
                                        clr = (IronPython.Modules.ClrModule)clrlocal;
                                    }
                                    if (engine != null && clr != null)
                                    {
                                        clr.AddReferenceByPartialName(AssemblyName);

                                        engine.Import(AssemblyName);
                                        // Evaluating TypeName yields a Python callable, wrapped as
                                        // a parameterless delegate; calling it creates the
                                        // instance.
                                        IronDelegate MyCallR = (IronDelegate)IronPython.Runtime.Operations.Ops.GetDelegate(engine.Evaluate(TypeName), typeof(IronDelegate));
                                        Calculator = MyCallR();

                                        if (dataIni != null)
                                        {
                                            // The m_data attribute is set on the Python instance
                                            // only when dataIni is not null.
                                            IronPython.Runtime.Operations.Ops.SetAttr(null, Calculator, IronPython.Runtime.SymbolTable.StringToId("m_data"), dataIni);
                                        }
                                        object GetCalculateDl;
                                        IronPython.Runtime.Operations.Ops.TryGetAttr(Calculator, IronPython.Runtime.SymbolTable.StringToId("Calculate"), out GetCalculateDl);
                                        // The Python Calculate attribute is wrapped as a
                                        // one-argument delegate so CalculateF can call it the same
                                        // way as the reflected method.
                                        CalculateD = IronPython.Runtime.Operations.Ops.GetDelegate(GetCalculateDl, typeof(GetCalculateDelegate));
                                    }
                                }
                                catch (Exception)
                                {
                                    // Both fields null marks the object unusable; CalculateF then
                                    // traces and yields null instead of throwing.
                                    engine = null;
                                    clr = null;
                                    CalculateD = null;
                                    Calculator = null;
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(domain);
                        }

                    }
                    break;
            }

        }

        ~StdCalculator()
        {
        }
        public delegate object IronDelegate();
        public delegate object GetCalculateDelegate(object obj);
        /// <summary>
        /// Body of the worker thread started by Calculate: reads the parameter from pmtF and writes
        /// the outcome to resF. Any exception from the wrapped code is traced and turns into a null
        /// result, so nothing escapes the thread.
        /// </summary>
        private void CalculateF()
        {
            try
            {
                resF = null;
                if (Calculator != null && CalculateD != null)
                {
                    try
                    {
                        switch (m_type)
                        {
                            case TYPECALC.Standard:
                                resF = ((MethodInfo)CalculateD).Invoke(Calculator, new object[] { pmtF });
                                break;
                            case TYPECALC.IronPython:
                                resF = ((GetCalculateDelegate)CalculateD)(pmtF);
                                break;
                            default:
                                resF = null;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Msg(ex.Message);
                        resF = null;
                    }
                }
                else
                {
                    Tracer.Msg("Exception StdCalculator:Calculate");

                    resF = null;
                }
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
        }
        /// <summary>
        /// Runs the calculation on a new thread and blocks in Join until it ends, so the call is
        /// synchronous for the caller; parameter and result pass through the pmtF and resF fields.
        /// A null return covers both a failed call and a wrapped Calculate that returned null.
        /// </summary>
        public override object Calculate(object pmts)
        {
            try
            {
                resF = null;
                pmtF = pmts;
                // As a background thread it does not keep the process alive during shutdown.
                Thread t = new Thread(CalculateF);
                t.IsBackground = true;
                t.Start();
                t.Join();
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
            return resF;
        }
    }
    public class RemoteCalculator
    {
        /// <summary>
        /// Obtains a Calculator for one host; RemoteObjectUrlFmt is a format string whose {0}
        /// receives MachineName. Client-activated mode constructs a new object at that URL: a
        /// NonStandard type directly from assemblyName and typeName with dataIni as constructor
        /// argument, otherwise a StdCalculator that wraps the named type. Server-activated mode
        /// only connects to the object published at the URL and ignores assembly, type, kind and
        /// data. Any failure returns null.
        /// </summary>
        public static Calculator GetCalculator(string MachineName, string RemoteObjectUrlFmt, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, object dataIni, bool bClientActivated)
        {
            Calculator calculator = null;
            try
            {
                if (bClientActivated)
                {
                    // UrlAttribute makes CreateInstance activate the object on the host at the
                    // formatted URL rather than in this process.
                    object[] attrs = new object[]{
                        new System.Runtime.Remoting.Activation.UrlAttribute(
                        string.Format(RemoteObjectUrlFmt, MachineName))
                    };
                    if (typeCalc == Calculator.TYPECALC.NonStandard)
                    {
                        ObjectHandle oh = System.Activator.CreateInstance(assemblyName
                            , typeName
                            , true
                            , BindingFlags.Default
                            , null
                            , new object[] { dataIni }
                            , null
                            , attrs
                            , null);
                        calculator = (Calculator)oh.Unwrap();
                    }
                    else
                    {
                        // The wrapping StdCalculator is created on the remote host, so its
                        // assembly or Python module is loaded there, not here.
                        ObjectHandle oh1 = System.Activator.CreateInstance("CyreNex", "CyreNex.StdCalculator"
                            , true
                            , BindingFlags.Default
                            , null
                            , new object[] { assemblyName, typeName, dataIni, typeCalc }
                            , null
                            , attrs
                            , null);
                        calculator = (Calculator)oh1.Unwrap();

                    }
                }
                else
                {
                    {
                        string objUri = string.Format(RemoteObjectUrlFmt, MachineName);
                        // Activator.GetObject only builds a proxy without contacting the host, so
                        // an unreachable host surfaces at the first call rather than here.
                        calculator = (Calculator)Activator.GetObject(typeof(Calculator), objUri);
                    }
                }
            }
            catch (Exception)
            {
                calculator = null;
            }
            return calculator;
        }
    };
    public class CalcThread
    {
        #region Threaded routines
        /// <summary>
        /// Completion callback of an asynchronous Calculate, run on a pool thread; the state array
        /// carries the delegate, the owning CalcThread and the item that was sent. On success it
        /// stores the result and sends the next item through the same delegate, so the chain ends
        /// when CalcArray has no item left, when the array or slot is aborted, when a result is
        /// null, or when an exception is raised.
        /// </summary>
        private static void CalculateItem(IAsyncResult ar) //threaded !!
        {
            InfosMachine infosL = null;
            try
            {
                object[] array = (object[])ar.AsyncState;
                AsyncMethodCaller caller = (AsyncMethodCaller)array[0];
                CalcThread cal = (CalcThread)array[1];
                infosL = cal.infos;
                CalcArray calcArray = cal.calcArray;
                CalcItem execInfo = (CalcItem)array[2];
                // EndInvoke rethrows any exception raised by the remote Calculate, which the catch
                // below turns into an abort of this slot.
                object res = caller.EndInvoke(ar);
                bool bAbort = calcArray.Abort || infosL.Abort;
                if (!bAbort)
                {
                    // A null result counts as a failure of this slot: the else branch sets its
                    // Abort flag and no further item is requested.
                    if (res != null)
                    {
                        Monitor.Enter(infosL);
                        // Locks slot first, then item. The state check below counts an item only
                        // once even if several slots computed it, though each later result still
                        // replaces the stored one.
                        Monitor.Enter(execInfo);
                        execInfo.m_Results = res;
                        if (execInfo.m_state != CalcItem.STATE.DONE)
                        {
                            execInfo.m_state = CalcItem.STATE.DONE;
                            execInfo.MachineName = cal.machineName;
                            infosL.nbItems++;
                            calcArray.NbIters++;
                        }
                        Monitor.Exit(execInfo);

                        infosL.lastItemDate = DateTime.Now.Ticks;
                        Monitor.Exit(infosL);

                        // The callback state is rebuilt in the same caller, CalcThread, item order
                        // that is read at the top.
                        execInfo = calcArray.GetNextItem();
                        if (execInfo != null)
                            caller.BeginInvoke(execInfo.m_Parameters, new AsyncCallback(CalculateItem), new object[] { caller, cal, execInfo });
                    }
                    else
                        infosL.Abort = true;
                }
            }
            catch (System.Exception ex)
            {
                Tracer.Msg(ex.Message);
                if (infosL != null)
                {
                    Monitor.Enter(infosL);
                    infosL.Abort = true;
                    Monitor.Exit(infosL);
                }
            }
        }

        #endregion

        private InfosMachine infos;
        private CalcArray calcArray;
        private string machineName;
        private string m_RemoteObjectUrlFmt;
        /// <summary>
        /// Looks up this slot's InfosMachine by the full machineName; the constructor does not
        /// check that the entry exists.
        /// </summary>
        public CalcThread(CalcArray calcArray, string machineName, string RemoteObjectUrlFmt)
        {
            this.calcArray = calcArray;
            this.infos = (InfosMachine)calcArray.infos[machineName];
            this.machineName = machineName;
            m_RemoteObjectUrlFmt = RemoteObjectUrlFmt;
        }

        /// <summary>
        /// Keeps only the text before the first "@": "node7@2" gives "node7", and a name without
        /// "@" is returned unchanged.
        /// </summary>
        public static string GetRealMachineName(string MachineName)
        {
            string realMachineName = MachineName;
            int ind = realMachineName.IndexOf("@");
            if (ind != -1)
                realMachineName = realMachineName.Substring(0, ind);
            return realMachineName;
        }

        /// <summary>
        /// Sets up one slot on a pool thread: makes sure the host has a ping proxy, creates the
        /// calculator if the host answered, stamps lastItemDate, then sends the first item; later
        /// items are chained by CalculateItem.
        /// </summary>
        public void Calculate(object stateInfo) //threaded ! calculate case of the machine machineName
        {
            try
            {
                // The ping object's URL is the calculator URL format with everything after its
                // last "/" replaced by "GarrodexPingObj", then filled with the bare host name.
                string objUri = string.Format(m_RemoteObjectUrlFmt.Substring(0, m_RemoteObjectUrlFmt.LastIndexOf("/")) + "/GarrodexPingObj", GetRealMachineName(machineName));
                GarrodexPingObj testObj = null;
                string realMachineName = GetRealMachineName(machineName);
                InfosMachine0 info0=null;
                // The dictionary lock covers only the lookup; the per-host object is then locked
                // by itself, so slots of other hosts are not held up while this one pings.
                Monitor.Enter(calcArray.infos0);
                bool found = calcArray.infos0.TryGetValue(realMachineName, out info0);
                Monitor.Exit(calcArray.infos0);
                if (found)
                {
                    long tmpLong = 0;
                    Monitor.Enter(info0);
                    // The first slot of a host to get here creates the proxy and records the
                    // host's answer as the baseline in datePingObj; a failed ping leaves PingObj
                    // null, so the next slot of that host tries again.
                    if (info0.PingObj==null)
                    {
                        try
                        {
                            testObj =(GarrodexPingObj)Activator.GetObject(typeof(GarrodexPingObj), objUri);
                            tmpLong = testObj.Ping();
                        }
                        catch (Exception)
                        {
                            testObj = null;
                            tmpLong = 0;
                        }
                        info0.PingObj = testObj;
                        info0.datePingObj = tmpLong;
                    }
                    Monitor.Exit(info0);
                }

                // Reads the ping proxy through this slot's own info0 reference; if it is still
                // null no calculator is requested here.
                if (infos.info0.PingObj!=null)
                {
                    infos.calculator = RemoteCalculator.GetCalculator(GetRealMachineName(machineName), m_RemoteObjectUrlFmt, calcArray.m_assemblyName, calcArray.m_typeName, calcArray.m_typeCalc, calcArray.m_data, calcArray.m_clientactivated);
                }
                Monitor.Enter(infos);
                infos.lastItemDate = DateTime.Now.Ticks;
                Monitor.Exit(infos);

                if (infos.calculator != null )
                {
                    CalcItem execInfo = null;
                    // Carries an array-wide abort into the slot before starting.
                    infos.Abort = calcArray.Abort || infos.Abort;
                    if (!infos.Abort)
                    {
                        execInfo = calcArray.GetNextItem();
                        if (execInfo != null)
                        {
                            // BeginInvoke runs the remote Calculate on a pool thread and returns
                            // at once; CalculateItem later receives the delegate, this object and
                            // the item.
                            AsyncMethodCaller caller1 = new AsyncMethodCaller(infos.calculator.Calculate);
                            caller1.BeginInvoke(execInfo.m_Parameters, new AsyncCallback(CalculateItem), new object[] { caller1, this, execInfo });
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
        }

        /// <summary>
        /// Entry point per slot: queues the setup on the thread pool so the caller can start many
        /// slots without waiting for pings or activation.
        /// </summary>
        public static void Calculate(CalcArray calcArray, string machineName, string RemoteObjectUrlFmt)
        {
            CalcThread cal = new CalcThread(calcArray, machineName, RemoteObjectUrlFmt);
            ThreadPool.QueueUserWorkItem(new WaitCallback(cal.Calculate));
        }
    };

    /// <summary>
    /// Per-slot state shared between setup, completion callbacks and the per-host pinger. nbItems,
    /// State and lastItemDate go through accessors that lock on this object; Abort and calculator
    /// are plain fields.
    /// </summary>
    public class InfosMachine
    {
        public Calculator calculator;

        private long m_nbItems = 0;
        public bool Abort = false;

        public enum INFOSTATE
        {
            Ok = 0
            , Pinging = 1
            , ToRemove = 2
        };
        private INFOSTATE m_State = INFOSTATE.Ok;

        /// <summary>
        /// Starts at construction time, then moves forward at slot setup and after each stored
        /// result.
        /// </summary>
        private long m_lastItemDate = DateTime.Now.Ticks;
        public long nbItems
        {
            get { Monitor.Enter(this); long tmp = m_nbItems; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_nbItems = value; Monitor.Exit(this); }
        }
        public INFOSTATE State
        {
            get { Monitor.Enter(this); INFOSTATE tmp = m_State; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_State = value; Monitor.Exit(this); }
        }
        public long lastItemDate
        {
            get { Monitor.Enter(this); long tmp = m_lastItemDate; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_lastItemDate = value; Monitor.Exit(this); }
        }
        /// <summary>
        /// Host-level record shared by the slots of one host; setup reads the ping proxy through
        /// it.
        /// </summary>
        public InfosMachine0 info0;
    };
    /// <summary>
    /// Per-host state: the slots on that host, the ping proxy with the answer it gave on first
    /// contact, and a locked last-ping time.
    /// </summary>
    public class InfosMachine0
    {
        public List<InfosMachine> infos = new List<InfosMachine>();

        private long m_lastPing = DateTime.Now.Ticks;
        public long lastPing
        {
            get { Monitor.Enter(this); long tmp = m_lastPing; Monitor.Exit(this); return tmp; }
            set { Monitor.Enter(this); m_lastPing = value; Monitor.Exit(this); }
        }

        public GarrodexPingObj PingObj = null;
        public long datePingObj = 0;

        /// <summary>
        /// Marks every slot of this host as Pinging, then checks the host on a background thread so
        /// the caller does not wait on a remote call.
        /// </summary>
        public void Ping()
        {
            foreach (InfosMachine info in infos)
                info.State = InfosMachine.INFOSTATE.Pinging;
            Thread t = new Thread(PingThread);
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Sets every slot to Ok when the host still returns the recorded time, and to ToRemove
        /// when it returns another time or the call throws, which includes a null PingObj since
        /// calling through null raises NullReferenceException.
        /// </summary>
        public void PingThread()
        {
            try
            {
                if (PingObj.Ping() != datePingObj)
                    foreach (InfosMachine info in infos)
                        info.State = InfosMachine.INFOSTATE.ToRemove;
                else
                    foreach (InfosMachine info in infos)
                        info.State = InfosMachine.INFOSTATE.Ok;
            }
            catch (Exception ex)
            {
                foreach (InfosMachine info in infos)
                    info.State = InfosMachine.INFOSTATE.ToRemove;
                Tracer.Msg(ex.Message);
            }
        }
    };
    /// <summary>
    /// One unit of work: parameter object, result once computed, and state. The state starts at
    /// TOCALCULATE and CalculateItem sets DONE together with the name of the slot that produced the
    /// result.
    /// </summary>
    public class CalcItem
    {
        public object m_Parameters; //data for the calculation
        public object m_Results; //results of the calculation
        public int m_nbCalculators; //nb times this parameter item is requested (nb machines)
        private string m_MachineName;
        public string MachineName
        {
            get { return m_MachineName; }
            set { m_MachineName = value; }
        }
        public enum STATE
        {//possible state of the parameter item
            DONE = 0
            , ERROR = 1
            , TOCALCULATE = 2
        };
        public STATE m_state = STATE.TOCALCULATE;
    };

}
