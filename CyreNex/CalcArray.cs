using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace CyreNex
{
	/// <summary>
	/// Spreads the items of Contents over remote calculation processes; GetNextItem hands them out
	/// until every item is DONE, and calcDone then ends the wait in Calculate0.
	/// </summary>
	public class CalcArray {
			

		/// <summary>
		/// These properties lock on this, the same lock the Synchronized GetNextItem holds, so
		/// reading calcDone from inside it re-enters the lock instead of blocking.
		/// </summary>
		public AutoResetEvent calcDone {
			get {
				Monitor.Enter(this);
				AutoResetEvent ret = m_calcDone;
				Monitor.Exit(this);
				return ret;
			}
			set {
				Monitor.Enter(this);
				m_calcDone = value;
				Monitor.Exit(this);				
			}
		}
		public bool Abort {
			get {
				Monitor.Enter(this);
				bool ret = m_Abort;
				Monitor.Exit(this);
				return ret;
			}
			set {
				Monitor.Enter(this);
				m_Abort = value;
				Monitor.Exit(this);				
			}
		}
		public long NbIters {
			get {
				Monitor.Enter(this);
				long ret = m_NbIters;
				Monitor.Exit(this);
				return ret;
			}
			set {
				Monitor.Enter(this);
				m_NbIters = value;
				Monitor.Exit(this);				
			}
		}
		public bool Calculating {
			get {
				Monitor.Enter(this);
				bool ret = m_Calculating;
				Monitor.Exit(this);
				return ret;
			}
			set {
				Monitor.Enter(this);
				m_Calculating = value;
				Monitor.Exit(this);				
			}
		}

		/// <summary>
		/// Items are kept in AddItem order, and getResult(i) reads them by that index.
		/// </summary>
		public ArrayList Contents=new ArrayList();
		public ArrayList Machines;
		/// <summary>
		/// infos holds one InfosMachine per process name; infos0 groups them by real machine, so a
		/// machine is pinged once whatever its number of processes.
		/// </summary>
		public SortedList infos=new SortedList();
		public SortedDictionary<string,InfosMachine0> infos0=new SortedDictionary<string,InfosMachine0>();
		public object m_data;
		
		public ManualResetEvent m_Ended=new ManualResetEvent(false);
		private AutoResetEvent m_calcDone=new AutoResetEvent(false);
		public int Index;
		public bool m_clientactivated=true;
		public string m_assemblyName="";
		public string m_typeName="";
		private string m_RemoteObjectUrlFmt="";
		
		public enum CALCRESULT {
			CalcOk,
			NoExecutorAvailable,
			TimeoutAllCalc,
			NotEndedAfter5Passes
		}
		CalcArray.CALCRESULT ires;

		GarrodexManagerObj oManager=new GarrodexManagerObj();
		public Calculator.TYPECALC m_typeCalc;
		private int m_WaitAll;
		private long m_Wait1;
		
		private bool m_Abort=false;
		private bool m_Calculating=false;
		private long m_NbIters=0;
		public bool m_bAddNewProcs=false;
		public int m_maxCalculators=0;
		
		public CalcArray(string nomobj, object data, string assemblyName, string typeName, Calculator.TYPECALC typeCalc ) : this(nomobj, data, assemblyName, typeName, typeCalc, 0, "")
		{
		}
		
		public CalcArray(string nomobj, object data, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, int nbprocs) : this(nomobj, data, assemblyName, typeName, typeCalc, nbprocs, "")
		{
		}

		public CalcArray(string nomobj, object data, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, string machineName) : this(nomobj, data, assemblyName, typeName, typeCalc, 0, machineName)
		{
		}
		
		public CalcArray(string nomobj, object data, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, int nbprocs, string machineName)
		{
			m_clientactivated=true;
			m_typeCalc=typeCalc;
			m_assemblyName=assemblyName;
			// An empty or null typeName gives assemblyName.assemblyName, so "SquareCalc" gives
			// "SquareCalc.SquareCalc".
			if (typeName=="" || typeName==null)
				m_typeName=m_assemblyName+"."+m_assemblyName;
			else
				m_typeName=typeName;
			m_data=data;
			// nbprocs wins over machineName; only the all-processes case sets m_bAddNewProcs, so
			// only then does WatchCalc enlist processes that appear later.
			try {
				if (nbprocs>0)
					Machines=oManager.getNProcs(nbprocs);
				else if (machineName!="")
					Machines=oManager.get1Machine(machineName);
				else {
					Machines=oManager.getAllProcs();
					m_bAddNewProcs=true;
				}
			} catch (Exception ) {
				// If the manager cannot be reached the list stays empty, and Calculate then
				// returns NoExecutorAvailable.
				Machines=new ArrayList();
			}
			// Register each calculation process, grouped by real machine
			InfosMachine infomac;
			string realmachine;
			InfosMachine0 infomac0;
			foreach (string mac in Machines) {
				infomac=new InfosMachine();
				// SortedList.Add throws on a duplicate key, so a process name listed twice makes
				// the constructor fail.
				infos.Add(mac,infomac);
				realmachine=CalcThread.GetRealMachineName(mac);
				if (infos0.TryGetValue(realmachine, out infomac0)) {
					infomac0.infos.Add(infomac);
				}
				else {
					infomac0=new InfosMachine0();
					infomac0.infos.Add(infomac);
					infos0.Add(realmachine,infomac0);
				}
				infomac.info0=infomac0;
			}
			m_RemoteObjectUrlFmt=nomobj;
		}

		/// <summary>
		/// Server-activated: no data, assembly or type, and m_bAddNewProcs stays false, so the
		/// process list is fixed here.
		/// </summary>
		public CalcArray(string nomobj) {
			m_clientactivated=false;
			m_data=null;
			try {
				GarrodexManagerObj manager=new GarrodexManagerObj();
				Machines=manager.getAllProcs();
			} catch (Exception ) {
				Machines=new ArrayList();
			}
			// Register each calculation process, grouped by real machine
			InfosMachine infomac;
			string realmachine;
			InfosMachine0 infomac0;
			foreach (string mac in Machines) {
				infomac=new InfosMachine();
				infos.Add(mac,infomac);
				realmachine=CalcThread.GetRealMachineName(mac);
				if (infos0.TryGetValue(realmachine, out infomac0)) {
					infomac0.infos.Add(infomac);
				}
				else {
					infomac0=new InfosMachine0();
					infomac0.infos.Add(infomac);
					infos0.Add(realmachine,infomac0);
				}
				infomac.info0=infomac0;
			}
			m_RemoteObjectUrlFmt=nomobj;
		}
		
		public void AddItem(object pmts) {
			CalcItem itm=new CalcItem();
			itm.m_Parameters=pmts;
			Contents.Add(itm);
		}
		
		public object getResult(int i) {
			if (i>=Contents.Count) return null;
			CalcItem itm=(CalcItem)Contents[i];
			return itm.m_Results;
		}

		/// <summary>
		/// Round robin from Index, skipping DONE items. With 3 items, Index 1 and item 1 DONE, item
		/// 2 is returned and Index wraps to 0. Null comes back when every item is DONE, which sets
		/// calcDone, or when the item already has m_maxCalculators calculators (0 means no limit).
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public CalcItem GetNextItem() {
			CalcItem itm=null;
			// An empty Contents counts as done at once, so the first call ends the wait in
			// Calculate0.
			bool isDone=Contents.Count==0;
			if (Index<Contents.Count) {
				itm=(CalcItem)Contents[Index];
				int debut=Index;
				while (itm!=null && itm.m_state==CalcItem.STATE.DONE) {
					Index++;
					if (Index>=Contents.Count) Index=0;
					if (Index!=debut)
						itm=(CalcItem)Contents[Index];
					else {
						itm=null;
						isDone=true;
					}
				}
				if (itm!=null) {
					// Index moves on even when the item is refused, so the next call tries the
					// following item.
					Index++;
					bool failed=false;
					Monitor.Enter(itm);
					if (m_maxCalculators>0 && itm.m_nbCalculators>=m_maxCalculators)
						failed=true;
					else
						itm.m_nbCalculators++;
					Monitor.Exit(itm);
					if (failed)
						itm=null;
				}
				if (Index==Contents.Count) Index=0;
			}
			if (isDone) calcDone.Set();
			return itm;
		}
		
		// Compute everything
		// iWait1: milliseconds to wait without receiving an item before removing a machine from list of running machines
		public CalcArray.CALCRESULT Calculate(bool bNewThread, bool bBlocking) {
			return Calculate(bNewThread, bBlocking, 0, 0);
		}
		
		public CalcArray.CALCRESULT Calculate(bool bBlocking, int iWaitAll, int iWait1) {
			return Calculate(true, bBlocking, iWaitAll, iWait1);
		}

		public CalcArray.CALCRESULT Calculate(bool bBlocking) {
			return Calculate(true, bBlocking, 0, 0);
		}
		
		// iWait1 is the number of milliseconds to wait since an item was received before removing the machine from the list
		// iWaitAll is the number of milliseconds to wait for all the calculations to be finished. After this time expires TimeoutAllCalc is returned


		public CalcArray.CALCRESULT Calculate(bool bNewThread, bool bBlocking, int iWaitAll, int iWait1) {
			NbIters=0;
			m_WaitAll=iWaitAll;
			// Kept in ticks to compare directly with DateTime.Now.Ticks differences; 5000 ms gives
			// 50,000,000 ticks, and 0 disables removal.
			m_Wait1=iWait1*TimeSpan.TicksPerMillisecond;
			// Set before the watcher starts, otherwise its loop would find Calculating false and
			// end at once.
			Calculating=true;
			Thread thwatch=new Thread(new ThreadStart(WatchCalc));
			thwatch.IsBackground=true;
			thwatch.Start();
			if (!bNewThread) {
				Calculate0();		// Calculations launched in the same thread
			}
			else {
				Thread th=new Thread(new ThreadStart(Calculate0));
				th.IsBackground=true;
				th.Start();
				if (bBlocking) th.Join();	// Function CalcArray.Calculate does not return until all calculations are ended
			}
			// The function returns:
			// - TimeoutAllCalc when iWaitAll elapsed before all calculations were ended
			// - NoExecutorAvailable when there was no machine to calculate, or the calculations could not be started
			// - CalcOk otherwise
			return ires;
		}
			
		/// <summary>
		/// <para>This function is monitoring on a separate thread the running calculations.</para>
		/// <para>Every 10 seconds, it pings the machines that have been silent for more than 15 seconds and removes the processes
		/// that did not deliver an item for longer than the iWait1 delay.</para>
		/// <para>It tries to add new machines until the CalcArray is no longer calculating.</para>
		/// </summary>
		public void WatchCalc() {
			try {
				while (Calculating && Machines.Count>0) {
					// Sleeping first means nothing is pinged, removed or added during the first 10
					// seconds.
					Thread.Sleep(10000);		// Check every 10 seconds
					long now=System.DateTime.Now.Ticks;
					// Ping
					long diff;
					bool bCalculating;
					foreach (KeyValuePair<string,InfosMachine0> realmachine in infos0) {
						diff=now-realmachine.Value.lastPing;
						// Only real machines silent for over 15 seconds with at least one process
						// in Ok state are pinged.
						if (diff>15*TimeSpan.TicksPerSecond) {
							bCalculating=false;
							foreach (InfosMachine infomac in realmachine.Value.infos)
							{
								if (infomac.State==InfosMachine.INFOSTATE.Ok)
								{
									bCalculating=true;
									break;
								}
							}
							if (bCalculating)
								realmachine.Value.Ping();
						}
					}
					for (int i=0 ; i<infos.Count ; i++) {
						InfosMachine infomac=(InfosMachine)infos.GetByIndex(i);
						Monitor.Enter(infomac);
						try {
							if (!infomac.Abort)
							{
								diff=now-infomac.lastItemDate;
								bool bToRemove=false;
								// Removal only takes the name out of Machines; the InfosMachine
								// stays in infos, so a process that comes back reuses it.
								if (infomac.State==InfosMachine.INFOSTATE.ToRemove)
									bToRemove=true;
								else if (infomac.State==InfosMachine.INFOSTATE.Ok && m_Wait1>0 && diff>m_Wait1)	// No item received for longer than iWait1
								{
									bToRemove=true;
								}
								if (bToRemove) {
									Monitor.Enter(Machines);
									if (Machines.Contains(infos.GetKey(i))) {
										Machines.Remove(infos.GetKey(i));
									}
									Monitor.Exit(Machines);
								}
							}
						}
						catch (Exception ) {
							// An error marks the process Abort, so later passes skip it.
							infomac.Abort=true;
						}
						Monitor.Exit(infomac);
					}
					if (m_bAddNewProcs && Calculating) {
						// infos is locked before infos0; taking them in the other order elsewhere
						// could deadlock.
						Monitor.Enter(infos);
						Monitor.Enter(infos0);
						try {
							ArrayList newMachines=oManager.getAllProcs();
							for (int i=0 ; i<newMachines.Count ; i++) {
								string theMac=(string)newMachines[i];
								Monitor.Enter(Machines);
								if (!Machines.Contains(theMac)) {
									InfosMachine infomac=null;
									Machines.Add(theMac);
									if (!infos.ContainsKey(theMac)) {
										infomac=new InfosMachine();
										infos.Add(theMac,infomac);
										string realmachine=CalcThread.GetRealMachineName(theMac);
										InfosMachine0 infomac0;
										if (infos0.TryGetValue(realmachine, out infomac0)) {
											infomac0.infos.Add(infomac);
										}
										else {
											infomac0=new InfosMachine0();
											infomac0.infos.Add(infomac);
											infos0.Add(realmachine,infomac0);
										}
										infomac.info0=infomac0;
									} else {
										infomac=(InfosMachine)infos[theMac];
									}
									// A newly listed process starts calculating at once on this
									// array.
									CalcThread.Calculate(this, theMac, m_RemoteObjectUrlFmt);
								}
								Monitor.Exit(Machines);
							}
						}
						catch (Exception e) {
							Tracer.Msg(e.Message);
						}
						Monitor.Exit(infos);
						Monitor.Exit(infos0);
					}
				}
				// No process is left to finish the items, so this releases the wait in Calculate0.
				if (Machines.Count==0)
					calcDone.Set();	
			}
			catch (Exception e) {
				Tracer.Msg(e.Message);
			}
		}

		public void Calculate0() {
			try {
				ires=CalcArray.CALCRESULT.CalcOk;

				calcDone.Reset();	// All calculating processes have to Set() this variable when an item is received
				// Reset here so a caller waiting on m_Ended blocks until this run ends.
				m_Ended.Reset();

				if (Machines.Count==0) {
					ires=CalcArray.CALCRESULT.NoExecutorAvailable;
				} else {
					// Start all calculations
					foreach (string machine in Machines) {
						CalcThread.Calculate(this, machine, m_RemoteObjectUrlFmt);
					}

					// A timeout leaves the processes running until the aborts below; m_WaitAll 0
					// waits with no limit.
					if (m_WaitAll>0) {
						if (!calcDone.WaitOne(m_WaitAll,false))
							ires=CalcArray.CALCRESULT.TimeoutAllCalc;					
					}
					else
						calcDone.WaitOne();
				}

				// Close all asynchronous invokation, in case some are still waiting for results or have finished but function EndAsyncInvoke was not called
				for (int i=0 ; i<infos.Count ; i++) {
					// Every process is marked Abort, whether or not the wait timed out.
					InfosMachine infomac=(InfosMachine)infos.GetByIndex(i);
					Monitor.Enter(infomac);
					try {
						infomac.Abort=true;
					} catch (Exception e) {
						infomac.Abort=true;
						Tracer.Msg(e.Message);
					}
					Monitor.Exit(infomac);
				}

				// Calculating false stops the watcher loop; m_Ended is set last, after all aborts.
				Calculating=false;
				m_Ended.Set();				
			}
			catch (Exception e) {
				Tracer.Msg(e.Message);
				// Any error counts as NoExecutorAvailable, and still clears Calculating and sets
				// m_Ended.
				ires=CalcArray.CALCRESULT.NoExecutorAvailable;
				Calculating=false;
				m_Ended.Set();
			}
		}
	}
}
