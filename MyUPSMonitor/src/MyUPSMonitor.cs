/*
 * Runs as a Windows service that watches UPS units through agent DLLs listed under the Agents key
 * of HKLM\SOFTWARE\MyUPSMonitor. It shuts down Windows hosts (WMI), Unix-Linux hosts (SSH) or
 * Windows services when battery runtime gets low, and wakes or restarts them once mains power
 * returns. OnStart starts one runchecks thread per agent subkey; each cycle loads the DLL by
 * reflection, reads runtime, status and battery flag, then calls checkActions. checkActions starts
 * worker threads held in myActionThreads under keys such as "agent:action_Down", guarded by
 * mxActionThreads. Down workers store "ip/subnet/mac" or a service state in the action's State
 * value; up workers read it back, and monitor threads poll the target and write the final State
 * before freeing their own key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Threading;
using ThreadState = System.Threading.ThreadState;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Management;
using System.Net;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using WinSCP;

namespace MyUPSMonitor
{
    /// <summary>
    /// Service class. myAPCAgentReg is opened once in the constructor and read by every polling,
    /// action and monitor thread. myActionThreads is shared between threads and is touched only
    /// while mxActionThreads is held.
    /// </summary>
    public class MyUPSMonitor : ServiceBase
    {

        /// <summary>
        /// Decrypt an encoded string
        /// </summary>
        /// <param name="encoded"> byte[] containing encoded string</param>
        /// <returns></returns>
        private string decryptPassword(byte[] encoded)
        {
            // myS1 and myS2 take turns as input and output buffers through the decoding stages
            // below.
            string myS1, myS2;

            // A missing registry value reaches this method as null, so it yields an empty password
            // instead of throwing.
            if (encoded == null) //successful decode requires something to work with
            {
                return "";
            }

            myS1 = "";
            myS2 = "";

            // Stage one: each stored byte is replaced by 255 minus its value and read as one ASCII
            // character. For example, a stored 190 becomes 65, the letter 'A'.
            foreach (byte myS4 in encoded)
            {
                // ASCII decoding of a single byte gives exactly one char; values above 127 come
                // out as '?' under .NET's default ASCII replacement fallback.
                foreach (char myS3 in Encoding.ASCII.GetChars(new[] { (byte)(255 - myS4) }))
                {
                    myS2 = myS2 + myS3;
                }
            }

            // Stage two: the stage-one text is Base64 and decodes to a string of ASCII digits.
            // Text that is not valid Base64 throws FormatException, which every caller catches and
            // ignores.
            foreach (char myS3 in Encoding.ASCII.GetChars(Convert.FromBase64String(myS2)))
            {
                myS1 = myS1 + myS3.ToString();
            }
            myS2 = "";
            // Stage three: the digits are read in fixed groups of five, and each group is the
            // square of a character code. For example, "04225" parses to 4225, whose square root
            // is 65, giving 'A'. A length that is not a multiple of five makes Substring throw.
            // The cast truncates, so a non-square group rounds down.
            for (int i = 0; i < myS1.Length; i += 5)
                myS2 = myS2 + (char)Math.Sqrt(uint.Parse(myS1.Substring(i, 5)));
            myS1 = "";
            // Stage four: the stage-three text is Base64 again, decoded as UTF-16 little-endian
            // (Encoding.Unicode), so each final character comes from two bytes.
            foreach (char myS3 in Encoding.Unicode.GetChars(Convert.FromBase64String(myS2)))
            {
                myS1 = myS1 + myS3.ToString();
            }
            return myS1;
        }

        /// <summary>
        /// Holds work thread associated with configured Agents
        /// </summary>
        private Dictionary<string, Thread> myQueryCycles = new Dictionary<string, Thread>();

        /// <summary>
        /// thread to manage actions
        /// </summary>
        private static Mutex mxActionThreads = new Mutex();

        /// <summary>
        /// holds single threads to manage long running actions of any kind
        /// </summary>
        private Dictionary<string, Thread> myActionThreads = new Dictionary<string, Thread>();

        /// <summary>
        /// The Registry space for the various agents, communications, actions, etc.
        /// </summary>
        private RegistryKey myAPCAgentReg;

        /// <summary>
        /// Check conditions to execute or cancel shutdown and startup Actions
        /// </summary>
        /// <param name="thisAgent"> the agent querying the ups</param>
        /// <param name="myStatus">the UPS Status</param>
        /// <param name="onBattery">true if on Battery</param>
        private void checkActions(string thisAgent, string myStatus, int minutesRemaining, bool onBattery)
        {
            // The Actions subkey is opened writable, and each of its subkeys is one action. This
            // method is called from runchecks outside its try block, so an exception here leaves
            // checkActions and reaches the polling thread.
            RegistryKey myUPSAgentActions = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            string[] myActions = myUPSAgentActions.GetSubKeyNames();
            foreach (string thisActionName in myActions)
            {
                RegistryKey actionKey = myUPSAgentActions.OpenSubKey(thisActionName, true);

                #region // variables initialization to be read from the registry

                // Defaults for values that are missing or of another registry type: zero minutes
                // for Down and Up, zero seconds for TimeOut, and empty strings.
                int myDown = 0;
                int myUp = 0;
                int myTimeOut = 0;
                string thisType = "";
                string thisHostName = "";
                string thisService = "";
                string thisUserID = "";
                string thisState = "";
                string thisPassword = "";

                #endregion


                #region // Read ShutDown variables from registry and decrypt password

                // Each value is read in its own try. Unboxing a missing value to int throws and
                // leaves just that variable at its default. A missing string value casts to null
                // without throwing, so the string variables below can be null; the later checks
                // use string.IsNullOrEmpty.
                try
                {
                    myDown = (int)actionKey.GetValue("Down");
                }
                catch
                {
                }

                try
                {
                    myUp = (int)actionKey.GetValue("Up");
                }
                catch
                {
                }

                try
                {
                    // TimeOut is in seconds. The monitor threads add it to their start time with
                    // AddSeconds.
                    myTimeOut = (int)actionKey.GetValue("TimeOut");
                }
                catch
                {
                }

                try
                {
                    // Type selects the worker: "Windows", "Unix-Linux" or "Service", compared
                    // case-sensitively here.
                    thisType = (string)actionKey.GetValue("Type");
                }
                catch
                {
                }

                try
                {
                    thisHostName = (string)actionKey.GetValue("HostName");
                }
                catch
                {
                }

                try
                {
                    thisService = (string)actionKey.GetValue("Service");
                }
                catch
                {
                }

                try
                {
                    thisUserID = (string)actionKey.GetValue("UserID");
                }
                catch
                {
                }

                try
                {
                    // State is written by the workers and monitors. It holds "ip/subnet/mac" after
                    // a host shutdown, "Stopped" after a confirmed service stop, progress text
                    // while a service call runs, and an empty string once a target is back.
                    thisState = (string)actionKey.GetValue("State");
                }
                catch
                {
                }

                try
                {
                    // A corrupt password (bad Base64 or a wrong digit count) is swallowed here,
                    // and the action proceeds with an empty password.
                    thisPassword = decryptPassword((byte[])actionKey.GetValue("Password"));
                }
                catch
                {

                }

                // A new dictionary is built for every action on every cycle and passed as the
                // thread start argument. Service branches add thisServiceName to it, and the
                // service workers later add WaitFor to the same instance before passing it to
                // MonitorWindowsService.
                Dictionary<string, string> thisParamsDict = new Dictionary<string, string>();
                thisParamsDict.Add("thisAgent", thisAgent);
                thisParamsDict.Add("thisActionName", thisActionName);
                thisParamsDict.Add("thisHostName", thisHostName);
                thisParamsDict.Add("thisUID", thisUserID);
                thisParamsDict.Add("thisPWD", thisPassword);
                // The timeout travels as text. The monitors parse it with short.Parse, so it must
                // fit in 0..32767 seconds there.
                thisParamsDict.Add("thisTimeOut", myTimeOut.ToString());

                #endregion

                #region // check down conditions

                // Down condition: on battery and remaining runtime at or below Down minutes. With
                // Down=5, a reading of 4 triggers and 6 does not. With Down left at 0, only a
                // reading of 0 or less triggers.
                if (minutesRemaining <= myDown & onBattery) // check down conditions
                {
                    // This is logged on every polling cycle while the condition holds, even when
                    // the worker from an earlier cycle is still running.
                    EventLog.WriteEntry(thisActionName + ": Shutdown conditions met. ", EventLogEntryType.Warning, 1);

                    // Slot pattern used throughout: under the mutex, the key "agent:action_Down"
                    // gets a new thread if the key is absent or its previous thread has Stopped.
                    // If that thread is still alive, this cycle's request is dropped. The worker
                    // removes its own key when it finishes.
                    if (thisType == "Windows" & !string.IsNullOrEmpty(thisHostName))
                    {
                        mxActionThreads.WaitOne();
                        if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Down"))
                        {
                            // ThreadState is a flags enum, so masking with Stopped tests that one
                            // bit, whatever other bits are set.
                            if ((myActionThreads[thisAgent + ":" + thisActionName + "_Down"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                            {
                                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(ShutdownWindows));
                                myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                            }
                        }
                        else
                        {
                            myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(ShutdownWindows));
                            myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                        }
                        mxActionThreads.ReleaseMutex();
                    }

                    // Unix-Linux hosts use the same "_Down" slot name, so one action has at most
                    // one shutdown thread whatever its type.
                    if (thisType == "Unix-Linux" & !string.IsNullOrEmpty(thisHostName))
                    {
                        mxActionThreads.WaitOne();
                        if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Down"))
                        {
                            if ((myActionThreads[thisAgent + ":" + thisActionName + "_Down"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                            {
                                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(StopLinuxWithSSH));
                                myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                            }
                        }
                        else
                        {
                            myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(StopLinuxWithSSH));
                            myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                        }
                        mxActionThreads.ReleaseMutex();
                    }


                    // Service actions do not require a host name; StopWindowsService treats an
                    // empty host as localhost.
                    if (thisType == "Service")
                    {
                        // The service name is added only on the service path, because the host
                        // shutdown workers do not read it.
                        thisParamsDict.Add("thisServiceName", thisService);

                        mxActionThreads.WaitOne();
                        if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Down"))
                        {
                            if ((myActionThreads[thisAgent + ":" + thisActionName + "_Down"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                            {
                                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(StopWindowsService));
                                myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                            }
                        }
                        else
                        {
                            myActionThreads.Add(thisAgent + ":" + thisActionName + "_Down", new Thread(StopWindowsService));
                            myActionThreads[thisAgent + ":" + thisActionName + "_Down"].Start(thisParamsDict);
                        }
                        mxActionThreads.ReleaseMutex();
                    }
                }
                #endregion

                #region // check up conditions

                // Up condition: on mains, runtime at least Up minutes, and a non-empty State.
                // State is non-empty only after a down worker recorded something, so targets this
                // service never stopped are not woken. With Up=10, a reading of 12 minutes
                // triggers once State holds an "ip/subnet/mac" triple.
                if (minutesRemaining >= myUp & !onBattery & !string.IsNullOrEmpty(thisState)) // check up conditions
                {
                    // Like the shutdown message, this repeats every cycle while the condition
                    // holds, including cycles where nothing is launched.
                    EventLog.WriteEntry(thisActionName + ": Startup conditions met. ", EventLogEntryType.Warning, 11);

                    // Both host types are woken with Wake-on-LAN from the stored State. The type
                    // matters only later, when CheckOSUpDown chooses WMI or SSH to confirm the
                    // host is up.
                    if (thisType == "Windows" | thisType == "Unix-Linux")
                    {
                        mxActionThreads.WaitOne();
                        if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Up"))
                        {
                            if ((myActionThreads[thisAgent + ":" + thisActionName + "_Up"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                            {
                                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Up");
                                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Up", new Thread(StartByWOL));
                                myActionThreads[thisAgent + ":" + thisActionName + "_Up"].Start(thisParamsDict);
                            }
                        }
                        else
                        {
                            myActionThreads.Add(thisAgent + ":" + thisActionName + "_Up", new Thread(StartByWOL));
                            myActionThreads[thisAgent + ":" + thisActionName + "_Up"].Start(thisParamsDict);
                        }
                        mxActionThreads.ReleaseMutex();
                    }


                    // A service is restarted only when State reads "stopped" in any case, which
                    // MonitorWindowsService writes after a confirmed stop. While "Stopping
                    // service" or "Starting service" is stored, no restart is attempted.
                    if (thisType == "Service" & thisState.ToLower() == "stopped")
                    {
                        // This is reached only in the up branch, and the down and up branches
                        // cannot both run for one reading, so the key is added at most once per
                        // dictionary.
                        thisParamsDict.Add("thisServiceName", thisService);

                        mxActionThreads.WaitOne();
                        if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Up"))
                        {
                            if ((myActionThreads[thisAgent + ":" + thisActionName + "_Up"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                            {
                                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Up");
                                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Up", new Thread(StartWindowsService));
                                myActionThreads[thisAgent + ":" + thisActionName + "_Up"].Start(thisParamsDict);
                            }
                        }
                        else
                        {
                            myActionThreads.Add(thisAgent + ":" + thisActionName + "_Up", new Thread(StartWindowsService));
                            myActionThreads[thisAgent + ":" + thisActionName + "_Up"].Start(thisParamsDict);
                        }
                        mxActionThreads.ReleaseMutex();
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Actual job thread running all action checks
        /// </summary>
        /// <param name="thisAgentName"></param>
        private void runchecks(object thisAgentName)
        {
            // exitLoop is set only when no DLL path is configured. Otherwise the loop runs until
            // OnStop or OnPause aborts the thread.
            bool exitLoop = false;
            #region // variables
            // The agent key is opened once, read-only, but its values are re-read every cycle, so
            // edits take effect on the next poll. If the key is missing this is null, the reads
            // below throw inside their try, DLLPath stays empty, and the thread ends at the DLL
            // check.
            RegistryKey myUPSReg = myAPCAgentReg.OpenSubKey("Agents\\" + ((string)thisAgentName));
            int myEstChargeRemaining = 0;
            int OnLine = 0;
            int OffLine = 0;
            string myDLLPath = string.Empty;
            // TimeFactor scales the adaptive sleep computed at the end of the loop; 1000 is used
            // when the value is absent.
            uint myTimeFactor = 1000;
            string myAgentClass;
            string myGetRemainingFunction;
            string myIsOnBatteryFunction;
            string myGetStatusFunction;
            string myStatus = "Internal Comm. Error";
            bool onBattery = true;
            #endregion
            while (!exitLoop)
            {
                // Every cycle starts from these defaults so that values from an earlier cycle
                // cannot drive actions when this cycle's reads fail.
                myDLLPath = string.Empty;
                myTimeFactor = 1000;
                OffLine = 0;
                OnLine = 0;
                myEstChargeRemaining = 0;
                myStatus = "Internal Comm. Error";
                onBattery = true;

                #region // Get parameters from Agent Registry
                // The four reads share one try. If RefreshOnLine is missing, its unboxing throws
                // and RefreshOffLine is never read, so both refresh values stay 0 and the computed
                // sleep is used.
                try
                {
                    myDLLPath = ((string)myUPSReg.GetValue("DLLPath"));
                    // TimeFactor is stored as a DWORD, read as int and then cast to uint, so a
                    // negative stored value wraps to a large unsigned number.
                    myTimeFactor = ((uint)(int)myUPSReg.GetValue("TimeFactor", 1000));
                    OnLine = (int)myUPSReg.GetValue("RefreshOnLine");
                    OffLine = (int)myUPSReg.GetValue("RefreshOffLine");
                }
                catch
                {
                }
                #endregion

                #region // Exit if no DLL is defined
                if (string.IsNullOrEmpty(myDLLPath))
                {
                    // With exitLoop set, the continue returns to the while test, which ends the
                    // thread after logging event 999.
                    exitLoop = true;
                    this.EventLog.WriteEntry(((string)thisAgentName) + " No Agent DLL is defined, Exiting.", EventLogEntryType.Error, 999);
                    continue;
                }
                #endregion

                #region // Call Agent DLL Functions within Try-Catch

                try
                {
                    #region // variables

                    // These name the agent class and the three static methods to call. A missing
                    // name is null and makes the reflection lookups below throw into the catch.
                    myAgentClass = (string)myUPSReg.GetValue("AgentClass");
                    myGetRemainingFunction = (string)myUPSReg.GetValue("GetRemainingFunction");
                    myIsOnBatteryFunction = (string)myUPSReg.GetValue("IsOnBatteryFunction");
                    myGetStatusFunction = (string)myUPSReg.GetValue("GetStatusFunction");
                    #endregion

                    #region // Load assembly and parameters from Resitry
                    Assembly myUPSAgent;
                    // The DLL is loaded and inspected again on every cycle, so a changed DLLPath
                    // takes effect on the next poll.
                    myUPSAgent = Assembly.LoadFile(myDLLPath);
                    Type myThisUPSAgent;
                    // throwOnError is true and ignoreCase is true: the class name is matched
                    // without regard to case, and an unknown class throws into the catch.
                    myThisUPSAgent = myUPSAgent.GetType(myAgentClass, true, true);
                    ParameterInfo[] myThisUPSAgentParamsInfo;
                    // The first member with this name is taken and must be a method, or the cast
                    // throws. Each parameter is filled from the registry value named like the
                    // parameter under the agent key, so agent-specific settings need only share
                    // the parameter names. A value that is not there is passed as null.
                    myThisUPSAgentParamsInfo = ((MethodInfo)myThisUPSAgent.GetMember(myGetRemainingFunction)[0]).GetParameters();
                    object[] paramList;
                    paramList = new object[myThisUPSAgentParamsInfo.Length];
                    int i;
                    for (i = 0; i <= myThisUPSAgentParamsInfo.Length - 1; i++)
                    {
                        
                        // A parameter named exactly "Password" instead receives the decrypted
                        // bytes of the Password value, so the agent gets plain text.
                        if (myThisUPSAgentParamsInfo[i].Name == "Password")
                        { paramList[i] = decryptPassword((byte[])myUPSReg.GetValue("Password")); }
                        else
                        { paramList[i] = myUPSReg.GetValue(myThisUPSAgentParamsInfo[i].Name); }
                    };

                    // Same name-matching fill for the status method. Each method has its own
                    // argument array because their parameter lists can differ.
                    myThisUPSAgentParamsInfo = ((MethodInfo)myThisUPSAgent.GetMember(myGetStatusFunction)[0]).GetParameters();
                    object[] paramList2;
                    paramList2 = new object[myThisUPSAgentParamsInfo.Length];
                    for (i = 0; i <= myThisUPSAgentParamsInfo.Length - 1; i++)
                    {
                        
                        if (myThisUPSAgentParamsInfo[i].Name == "Password")
                        { paramList2[i] = decryptPassword((byte[])myUPSReg.GetValue("Password")); }
                        else
                        { paramList2[i] = myUPSReg.GetValue(myThisUPSAgentParamsInfo[i].Name); }
                    };

                    // Same name-matching fill for the battery-flag method.
                    myThisUPSAgentParamsInfo = ((MethodInfo)myThisUPSAgent.GetMember(myIsOnBatteryFunction)[0]).GetParameters();
                    object[] paramList3;
                    paramList3 = new object[myThisUPSAgentParamsInfo.Length];
                    for (i = 0; i <= myThisUPSAgentParamsInfo.Length - 1; i++)
                    {
                        
                        if (myThisUPSAgentParamsInfo[i].Name == "Password")
                        { paramList3[i] = decryptPassword((byte[])myUPSReg.GetValue("Password")); }
                        else
                        { paramList3[i] = myUPSReg.GetValue(myThisUPSAgentParamsInfo[i].Name); }
                    };

                    #endregion 

                    #region // Call Agent dll functions
                    // All three are invoked as public static methods with no target instance.
                    // Results are unboxed to int (minutes remaining), string and bool, so an agent
                    // returning another type throws InvalidCastException into the catch.
                    myEstChargeRemaining = (int)myThisUPSAgent.InvokeMember(myGetRemainingFunction, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, paramList);
                    myStatus = (string)myThisUPSAgent.InvokeMember(myGetStatusFunction, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, paramList2);
                    onBattery = (bool)myThisUPSAgent.InvokeMember(myIsOnBatteryFunction, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, paramList3);
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any load or call failure logs event 998 and sets the sentinel status, so
                    // this cycle only sleeps and no action is checked.
                    this.EventLog.WriteEntry(((string)thisAgentName) + " Exception in agent query or initialization:\r\n" + ex.Message, EventLogEntryType.Error, 998);
                    myStatus = "Internal Comm. Error";
                }
                #endregion

                #region // process and cycle.

                if (!exitLoop)
                {
                    // An empty or blank status means the agent reached nothing. That case and the
                    // sentinel case both wait a fixed 23 seconds and skip checkActions, so the
                    // default onBattery=true never reaches the action logic.
                    if (myStatus.Trim().Length == 0)
                    {
                        this.EventLog.WriteEntry(((string)thisAgentName) + " UPS checked, No communication.", EventLogEntryType.Warning, 99);
                        Thread.Sleep(23000);
                        continue;
                    }
                    else if (myStatus == "Internal Comm. Error")
                    {
                        Thread.Sleep(23000);
                        continue;
                    }
                    else
                    {
                        // The message is chosen by the battery flag alone; the status text is
                        // logged only when on mains.
                        if (onBattery)
                        {
                            this.EventLog.WriteEntry(((string)thisAgentName) + " UPS checked, running on Battery runtime remainig: " + myEstChargeRemaining, EventLogEntryType.Warning, 2);
                        }
                        else
                        {
                            this.EventLog.WriteEntry(((string)thisAgentName) + " UPS checked, State is " + myStatus + ", runtime remainig: " + myEstChargeRemaining, EventLogEntryType.Information);
                        }
                        // checkActions runs on this polling thread but only starts worker threads,
                        // so slow shutdowns do not delay the sleep below.
                        checkActions(((string)thisAgentName), myStatus, myEstChargeRemaining, onBattery);
                        if (!onBattery)
                        {
                            // With RefreshOnLine at 0, the sleep grows with remaining runtime: 12
                            // ms per unit at factor 1. With factor 1000 and 10 minutes left, that
                            // is 10*1000*12+5000 = 125000 ms, about a fifth of the runtime. The
                            // product is computed as long and then narrowed to int.
                            if (OnLine == 0)
                            {
                                Thread.Sleep((int)(myEstChargeRemaining * myTimeFactor * 12L) + 5000);
                            }
                            else
                            {
                                // RefreshOnLine is in minutes; a value of 5 sleeps 300000 ms.
                                Thread.Sleep(OnLine * 60 * 1000);
                            }
                        }
                        else
                        {
                            if (OffLine == 0)
                            {
                                // On battery the computed sleep is a third of the mains figure.
                                // With factor 1000 and 10 minutes left, that is 10*1000*4+2000 =
                                // 42000 ms, so runtime is sampled more often as it drains.
                                Thread.Sleep((int)(myEstChargeRemaining * myTimeFactor * 4L) + 2000);
                            }
                            else
                            {
                                // RefreshOffLine is in minutes, like RefreshOnLine.
                                Thread.Sleep(OffLine * 60 * 1000);
                            }
                        }
                    }
                }
                #endregion
            }
        }


        /// <summary>
        /// One single thread, handles a shutdown request trying to shutdown one single Windows system over the network
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void ShutdownWindows(object myParamsDict)
        {
            #region Params
            // The parameters come from the dictionary built in checkActions; a missing key would
            // throw KeyNotFoundException.
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisHostName = ((Dictionary<string, string>)myParamsDict)["thisHostName"];
            string thisUID = ((Dictionary<string, string>)myParamsDict)["thisUID"];
            string thisPWD = ((Dictionary<string, string>)myParamsDict)["thisPWD"];
            string thisTimeOut = ((Dictionary<string, string>)myParamsDict)["thisTimeOut"];
            #endregion

            #region getMACAddress
            string myState = "";
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);

            // get host info and wmi scope
            IPHostEntry thishostEntry;
            try
            {
                // If name resolution fails, event 91 is logged and the "_Down" slot is freed under
                // the mutex, so the next polling cycle can try again.
                thishostEntry = Dns.GetHostEntry(thisHostName);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(thisActionName + ": Can not communicate with the target.\r\n" + ex.Message, EventLogEntryType.Error, 91);
                mxActionThreads.WaitOne();
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                mxActionThreads.ReleaseMutex();
                return;
            }

            // Prepare Management connection options
            ConnectionOptions managementConnectionOptions = new ConnectionOptions();
            // Explicit credentials with packet privacy and impersonation. EnablePrivileges lets
            // the remote Win32Shutdown call use the shutdown privilege.
            managementConnectionOptions.Username = thisUID;
            managementConnectionOptions.Password = thisPWD;
            managementConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            managementConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
            managementConnectionOptions.EnablePrivileges = true;

            // The scope is built on the DNS canonical name, not the configured host string.
            ManagementScope managementScope = new ManagementScope(@"\\" + thishostEntry.HostName + @"\root\cimv2", managementConnectionOptions);

            // Every adapter configuration on the target is read to find the one bound to the
            // resolved address. Its MAC and subnet mask are what StartByWOL later needs to wake
            // the host.
            SelectQuery selectQuery = new SelectQuery("select * from win32_networkadapterconfiguration");

            string macAddress;
            string mySubNet;

            macAddress = "";
            mySubNet = "";
            try
            {
                var searcher = new ManagementObjectSearcher(managementScope, selectQuery);
                foreach (ManagementObject oReturn in searcher.Get())
                {
                    bool foundit = false;
                    // avoid errors caused by other adapters with no IP
                    string[] thisClientIPs = (string[])oReturn.GetPropertyValue("IPAddress");
                    string[] thisClientSubNets = (string[])oReturn.GetPropertyValue("IPSubnet");

                    if (thisClientIPs != null)
                    {
                        for (int i = 0; i < thisClientIPs.Length; i++)
                        {
                            // Only the first resolved address is compared. IPAddress and IPSubnet
                            // are parallel arrays, so index i gives the mask belonging to the
                            // matched address.
                            if (thisClientIPs[i] == thishostEntry.AddressList[0].ToString())
                            {
                                foundit = true;
                                mySubNet = thisClientSubNets[i];
                            }
                        }
                    }

                    if (foundit)
                    {
                        macAddress = (string)oReturn.GetPropertyValue("MACAddress");
                    }
                }
            }
            catch (Exception ex)
            {
                // The "Error" marker separates a failed WMI query from a query that found no
                // matching adapter. The failed query skips the shutdown but still starts the
                // monitor; the empty case aborts below.
                EventLog.WriteEntry(thisActionName + ": Can not communicate with the target.\r\n" + ex.Message, EventLogEntryType.Error, 91);
                macAddress = "Error";
            }

            // Reached when the query succeeded but no adapter matched the address. The action ends
            // with event 90 and frees its slot without shutting anything down.
            if (string.IsNullOrEmpty(macAddress))
            {
                EventLog.WriteEntry(thisActionName + ": Can not find the MACAddress.", EventLogEntryType.Error, 90);
                mxActionThreads.WaitOne();
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                mxActionThreads.ReleaseMutex();
                return;
            }

            if (macAddress != "Error") // continue with shutdown
            {
                // This "ip/subnet/mac" text is the exact format StartByWOL splits on "/". The MAC
                // keeps WMI's colon separators, which StartByWOL strips.
                myState = thishostEntry.AddressList[0].ToString() + "/" + mySubNet + "/" + macAddress;
                try
                {
                    ManagementClass mc = new ManagementClass(managementScope, new ManagementPath("Win32_OperatingSystem"), null);
                    // Get binds the class before its method parameters are requested.
                    mc.Get();

                    // Enable the SeShutdownPrivilege
                    mc.Scope.Options.EnablePrivileges = true;
                    ManagementBaseObject methodParams = mc.GetMethodParameters("Win32Shutdown");
                    // In Win32Shutdown, 12 is forced power off: power off (8) plus force (4).
                    methodParams["Flags"] = 12; //force shutdown
                    methodParams["Reserved"] = 0;

                    EventLog.WriteEntry(thisActionName + ": Shutting down target.\r\n", EventLogEntryType.Information, 2);

                    // Win32Shutdown is invoked on every Win32_OperatingSystem instance the class
                    // returns.
                    foreach (ManagementObject thisMO in mc.GetInstances())
                    {
                        thisMO.InvokeMethod("Win32Shutdown", methodParams, null);
                    }
                }
                catch (Exception ex)
                {
                    // A failed call logs event 92 and clears myState. The monitor then waits for
                    // State to become empty, which may already be true, ending it at once.
                    EventLog.WriteEntry(thisActionName + ": Can not shutdown target.\r\n" + ex.Message, EventLogEntryType.Error, 92);
                    myState = "";
                }
            }

            // starting to check for shutdown
            Dictionary<string, string> paramsDictMonitor = new Dictionary<string, string>();
            paramsDictMonitor.Add("thisAgent", thisAgent);
            paramsDictMonitor.Add("thisActionName", thisActionName);
            paramsDictMonitor.Add("thisDirection", "Down");
            paramsDictMonitor.Add("newState", myState);
            paramsDictMonitor.Add("thisTimeOut", thisTimeOut);

            // Same slot pattern with the "_Monitor" key. If a monitor for this action is still
            // alive, none is started and this run's newState is not recorded.
            mxActionThreads.WaitOne();
            if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Monitor"))
            {
                if ((myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                {
                    myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Monitor");
                    myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                    myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
                }
            }
            else
            {
                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
            }
            // The worker frees its own "_Down" key while still holding the mutex, so checkActions
            // may start another shutdown on a later cycle.
            myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
            mxActionThreads.ReleaseMutex();
            #endregion
        }


        /// <summary>
        /// One single thread, handles a startup request trying to start one single Windows system over the network
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void StartByWOL(object myParamsDict)
        {
            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisTimeOut = ((Dictionary<string, string>)myParamsDict)["thisTimeOut"];
            #endregion

            #region get State Parameter
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);

            string myState = "";
            try
            {
                // State is read fresh here rather than taken from the dictionary, so the wake data
                // is whatever the last down monitor wrote.
                myState = (string)actionKey.GetValue("State");
            }
            catch { };
            #endregion

            // An empty State means nothing is recorded to wake, so the target is treated as
            // already started (event 53).
            if (!string.IsNullOrEmpty(myState))
            {
                #region build and send WOL
                // State must contain at least three "/"-separated parts (ip, subnet, mac), or the
                // indexing throws.
                string myIP = myState.Split("/".ToCharArray())[0];
                string mySubNet = myState.Split("/".ToCharArray())[1];
                string myMAC = myState.Split("/".ToCharArray())[2];
                // The separators used by WMI (":"), ifconfig (":" or "-") and spaces are removed,
                // leaving the hex digits of the MAC.
                myMAC = myMAC.Replace(":", "").Replace("-", "").Replace(" ", "").Replace("/", "");

                // find the broadcast address
                byte[] thisIP = new byte[4];
                byte[] thisMask = new byte[4];
                byte[] thisBroadCast = new byte[4];

                // Builds the directed broadcast address octet by octet as IP OR NOT mask. An octet
                // under mask 255 keeps its value, and an octet under mask 0 becomes 255. Each part
                // must parse as a byte, so both strings need four dotted octets.
                for (int i = 0; i <= 3; i++)
                {
                    thisIP[i] = byte.Parse(myIP.Split(".".ToCharArray())[i]);
                    thisMask[i] = byte.Parse(mySubNet.Split(".".ToCharArray())[i]);
                    // The complement promotes the byte to int; the cast back keeps the low eight
                    // bits.
                    thisBroadCast[i] = (byte)(thisIP[i] | (~thisMask[i]));
                }

                // connect and send magic packet
                UdpClient myClient = new UdpClient();
                // A socket refuses to send to a broadcast address unless the Broadcast option is
                // set.
                myClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                // UDP port 9 is the port commonly used for Wake-on-LAN magic packets. Connect on
                // UDP only sets the default destination.
                myClient.Connect(new IPEndPoint(new IPAddress(thisBroadCast), 9));

                // WOL Packet
                int thisByte = 0;
                // The magic packet is 6 bytes of 0xFF followed by the MAC 16 times, 6+16*6 = 102
                // bytes. The rest of the 1024-byte buffer stays zero and is sent as well.
                byte[] magicWOL = new byte[1024];

                for (int b = 0; b <= 5; b++)
                {
                    // first part are 6 * 255
                    magicWOL[thisByte++] = 255;
                }

                for (int b = 0; b <= 15; b++)
                {
                    // the mac is 16 times in the packet
                    int newIndex = 0;
                    for (int m = 0; m <= 5; m++)
                    {
                        // Each pair of hex digits becomes one byte. A cleaned MAC shorter than 12
                        // digits makes Substring throw, and only the first 12 digits are read.
                        magicWOL[thisByte++] = byte.Parse(myMAC.Substring(newIndex, 2), NumberStyles.HexNumber);
                        newIndex = newIndex + 2;
                    }
                }
                // send packet
                EventLog.WriteEntry(thisActionName + ": Starting target.\r\n", EventLogEntryType.Information, 3);

                myClient.Send(magicWOL, 1024);
                myClient.Close();
                #endregion

                #region start monitor for state
                // The "Up" monitor waits for State to become empty. It writes "" once the host
                // answers or the timeout passes, which also stops further wake attempts from
                // checkActions.
                Dictionary<string, string> paramsDictMonitor = new Dictionary<string, string>();

                paramsDictMonitor.Add("thisAgent", thisAgent);
                paramsDictMonitor.Add("thisActionName", thisActionName);
                paramsDictMonitor.Add("thisDirection", "Up");
                paramsDictMonitor.Add("newState", "");
                paramsDictMonitor.Add("thisTimeOut", thisTimeOut);

                mxActionThreads.WaitOne();
                if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Monitor"))
                {
                    if ((myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                    {
                        myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Monitor");
                        myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                        myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
                    }
                }
                else
                {
                    myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                    myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
                }
                // The "_Up" slot is freed with the mutex still held, after the monitor was started
                // or left running.
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Up");
                mxActionThreads.ReleaseMutex();

                #endregion
            }
            else
            {
                EventLog.WriteEntry(thisActionName + ": Target already started.\r\n", EventLogEntryType.Warning, 53);
                mxActionThreads.WaitOne();
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Up");
                mxActionThreads.ReleaseMutex();
            }
        }

        /// <summary>
        /// One single thread, monitors a Windows system up or down status.
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void CheckOSUpDown(object myParamsDict)
        {
            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisDirection = ((Dictionary<string, string>)myParamsDict)["thisDirection"];
            string newState = ((Dictionary<string, string>)myParamsDict)["newState"];
            // The timeout in seconds must parse as a short, so 0..32767 for a meaningful wait.
            short thisTimeOut = short.Parse(((Dictionary<string, string>)myParamsDict)["thisTimeOut"]);
            #endregion

            #region get parameters
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);

            // variables
            string thisHostName = "";
            string thisUID = "";
            string thisPWD = "";
            string myState = "";
            string thisType = "";

            // If State already equals newState, the loop below never runs and the monitor just
            // frees its slot.
            try { myState = (string)actionKey.GetValue("State"); } catch { };
            // Monitoring start time. Each timeout test below compares start plus thisTimeOut
            // seconds with the current UTC time; with TimeOut 120, polling lasts about two
            // minutes.
            DateTime timeOutTime = DateTime.UtcNow;
            #endregion

            // The loop ends when this thread writes newState, or when a registry re-read already
            // shows newState.
            while (myState != newState)
            {
                // retrieve params from registry in case there is a conf change
                try { thisHostName = (string)actionKey.GetValue("HostName"); } catch { };
                try { thisType = (string)actionKey.GetValue("Type"); }  catch { };
                try { thisUID = (string)actionKey.GetValue("UserID"); } catch { };
                try { myState = (string)actionKey.GetValue("State"); } catch { };
                try { thisPWD = decryptPassword((byte[])actionKey.GetValue("Password")); } catch { };
                try { myState = (string)actionKey.GetValue("State"); } catch { };

                // get host info and wmi scope
                IPHostEntry thishostEntry = Dns.GetHostEntry(thisHostName);

                #region Check Windows State
                // The type is compared case-insensitively here. Any type other than "windows" is
                // probed over SSH.
                if (thisType.ToLower() == "windows")
                {
                    
                    // Prepare Management connection options
                    ConnectionOptions managementConnectionOptions = new ConnectionOptions();
                    managementConnectionOptions.Username = thisUID;
                    managementConnectionOptions.Password = thisPWD;
                    managementConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                    managementConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                    managementConnectionOptions.EnablePrivileges = true;

                    ManagementScope managementScope = new ManagementScope(@"\\" + thishostEntry.HostName + @"\root\cimv2", managementConnectionOptions);
                    try
                    {
                        // a winmanagement test will error if system is down
                        ManagementClass mc = new ManagementClass(managementScope, new ManagementPath("Win32_OperatingSystem"), null);
                        // The WMI call is the liveness probe: success means the host answers, and
                        // an exception means it does not.
                        ManagementObjectCollection anotherCollection = mc.GetInstances();


                        // Going up, one successful probe is enough: State is set to newState
                        // (empty) and the loop ends.
                        if (thisDirection == "Up")
                        {
                            EventLog.WriteEntry(thisActionName + ": Communication established with target.\r\n", EventLogEntryType.Information, 4);
                            actionKey.SetValue("State", newState);
                            myState = newState;
                        }
                        else
                        {
                            // Going down, a host that still answers is polled every 2048 ms until
                            // the timeout. After that, newState is written anyway, so the wake
                            // data is kept even if the host never went silent.
                            if (timeOutTime.AddSeconds(thisTimeOut) < DateTime.UtcNow) // timed out but computer still up, end monitor
                            {
                                EventLog.WriteEntry(thisActionName + ": Target timed out stopping.\r\n", EventLogEntryType.Information, 5);
                                actionKey.SetValue("State", newState);
                                myState = newState;
                            }
                            else
                            {
                                EventLog.WriteEntry(thisActionName + ": Target is still stopping.\r\n", EventLogEntryType.Information, 5);
                                Thread.Sleep(2048);
                            }
                        }
                    }
                    catch
                    {
                        // A failed probe going up keeps polling every 2048 ms until the timeout,
                        // then writes newState and gives up.
                        if (thisDirection == "Up")
                        {
                            if (timeOutTime.AddSeconds(thisTimeOut) < DateTime.UtcNow) // still down and time out, exit monitoring
                            {
                                EventLog.WriteEntry(thisActionName + ": Target timed out starting.\r\n", EventLogEntryType.Information, 5);
                                actionKey.SetValue("State", newState);
                                myState = newState;
                            }
                            else
                            {
                                // not timed out yet, loop again
                                EventLog.WriteEntry(thisActionName + ": Target is still starting.\r\n", EventLogEntryType.Information, 5);
                                Thread.Sleep(2048);
                            }
                        }
                        else
                        {
                            // Going down, the first failed probe counts as stopped, and the
                            // recorded "ip/subnet/mac" is written to State.
                            EventLog.WriteEntry(thisActionName + ": Target stopped.\r\n", EventLogEntryType.Information, 4);
                            actionKey.SetValue("State", newState);
                            myState = newState;
                        }
                    }

                }
                #endregion
                else
                {
                    // "uname" serves as an SSH liveness probe. executeSSH prefixes "Error: " on
                    // failure. Padding with six spaces lets Substring(0, 6) work on short output;
                    // an empty reply becomes six spaces and counts as success.
                    string pingResult = executeSSH(thishostEntry.HostName, thisUID, thisPWD, "uname");
                    if ((pingResult.ToLower() + "      ").Substring(0, 6)  != "error:")
                    {
                        {
                            if (thisDirection == "Up")
                            {
                                EventLog.WriteEntry(thisActionName + ": Communication established with target.\r\n", EventLogEntryType.Information, 4);
                                actionKey.SetValue("State", newState);
                                myState = newState;
                            }
                            else if (timeOutTime.AddSeconds(thisTimeOut) < DateTime.UtcNow) // timed out but computer still up, end monitor
                            {
                                EventLog.WriteEntry(thisActionName + ": Target timed out stopping.\r\n", EventLogEntryType.Information, 5);
                                actionKey.SetValue("State", newState);
                                myState = newState;
                            }
                            else
                            {
                                EventLog.WriteEntry(thisActionName + ": Target is still stopping.\r\n", EventLogEntryType.Information, 5);
                                Thread.Sleep(2048);
                            }
                        }

                    }
                    else
                    {
                        // The Unix-Linux failure branch follows the same rules as the Windows
                        // catch block: a down target counts as stopped, and an up target waits for
                        // the timeout.
                        if (thisDirection == "Up" && timeOutTime.AddSeconds(thisTimeOut) < DateTime.UtcNow) // still down and time out, exit monitoring
                        {
                            EventLog.WriteEntry(thisActionName + ": Target timed out starting.\r\n", EventLogEntryType.Information, 5);
                            actionKey.SetValue("State", newState);
                            myState = newState;
                        }
                        else if (thisDirection == "Up")
                        {
                            EventLog.WriteEntry(thisActionName + ": Target is still starting.\r\n", EventLogEntryType.Information, 5);
                            Thread.Sleep(2048);
                        }
                        else
                        {
                            EventLog.WriteEntry(thisActionName + ": Target stopped.\r\n", EventLogEntryType.Information, 4);
                            actionKey.SetValue("State", newState);
                            myState = newState;
                        }
                    }
                }
          
               
            }
            // The monitor frees its "_Monitor" key so a later shutdown or wake can start a new
            // one.
            mxActionThreads.WaitOne();
            myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Monitor");
            mxActionThreads.ReleaseMutex();
        }

        /// <summary>
        /// One single thread, monitors a Windows Service up or Down status.
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void MonitorWindowsService(object myParamsDict)
        {
            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisHostName = ((Dictionary<string, string>)myParamsDict)["thisHostName"];
            string thisServiceName = ((Dictionary<string, string>)myParamsDict)["thisServiceName"];
            string thisUID = ((Dictionary<string, string>)myParamsDict)["thisUID"];
            string thisPWD = ((Dictionary<string, string>)myParamsDict)["thisPWD"];
            // WaitFor is added by StopWindowsService ("Stopped") or StartWindowsService
            // ("Running"). It is lower-cased to match Win32_Service.State compared in lower case.
            string waitFor = ((Dictionary<string, string>)myParamsDict)["WaitFor"].ToLower();
            short thisTimeOut = short.Parse(((Dictionary<string, string>)myParamsDict)["thisTimeOut"]);
            #endregion

            #region get registry
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);
            #endregion


            // An empty host means the local machine.
            if (string.IsNullOrEmpty(thisHostName))
            {
                thisHostName = "localhost";
            }

            IPHostEntry thishostEntry = Dns.GetHostEntry(thisHostName);

            ConnectionOptions connectionOptions;

            // The target is local when its canonical DNS name equals that of "localhost". Local
            // WMI connections are opened without credentials, since WMI does not accept user
            // credentials for local connections.
            if (thishostEntry.HostName == Dns.GetHostEntry("localhost").HostName)
            {
                ConnectionOptions localConnectionoptions = new ConnectionOptions();
                localConnectionoptions.Impersonation = ImpersonationLevel.Impersonate;
                localConnectionoptions.Authentication = AuthenticationLevel.PacketPrivacy;
                localConnectionoptions.EnablePrivileges = true;
                connectionOptions = localConnectionoptions;
                
            }
            else
            {
                ConnectionOptions managementConnectionOptions = new ConnectionOptions();
                managementConnectionOptions.Username = thisUID;
                managementConnectionOptions.Password = thisPWD;
                managementConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                managementConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                managementConnectionOptions.EnablePrivileges = true;
                connectionOptions = managementConnectionOptions;
            }
           
            // "x" is not a real service state, so the loop starts. If it is still "x" after a
            // query, no service matched the name.
            string myServiceState = "x";
            var managementScope = new ManagementScope(@"\\" + thishostEntry.HostName + @"\root\cimv2", connectionOptions);

            // Start time for the timeout, in seconds from thisTimeOut.
            DateTime timeOutTime = DateTime.UtcNow;

            while (waitFor != myServiceState.ToLower())
            {
                
              
                try
                {
                    // The service name is placed inside a double-quoted WQL string: backslashes
                    // are doubled and quotes escaped. A null name becomes an empty string and
                    // matches nothing.
                    WqlObjectQuery managementObjectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service " + " WHERE Name=\"" + (thisServiceName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                    var searcher = new ManagementObjectSearcher(managementScope, managementObjectQuery);

                    foreach (ManagementObject thisService in searcher.Get())
                    {
                        myServiceState = thisService.GetPropertyValue("State").ToString();
                        // When the target state is reached, State becomes "" after a start, ending
                        // the up condition in checkActions. After a stop it becomes "Stopped",
                        // which allows a restart once power returns.
                        if (myServiceState.ToLower() == waitFor)
                        {
                            EventLog.WriteEntry(thisActionName + ": Service " + thisServiceName + " on host " + thisHostName + " is " + myServiceState + ".", EventLogEntryType.Information, 11);
                            if (waitFor == "running")
                            {
                                actionKey.SetValue("State", "");
                            }
                            else
                            {
                                actionKey.SetValue("State", "Stopped");
                            }
                        }
                        else if (timeOutTime.AddSeconds(thisTimeOut) < DateTime.UtcNow)// still down and time out, exit monitoring
                        {
                            EventLog.WriteEntry(thisActionName + ": Service " + thisServiceName + " on host " + thisHostName + " timed out " + myServiceState + ".", EventLogEntryType.Warning, 14);
                            waitFor = myServiceState.ToLower();
                        }
                        else
                        {
                            // Polls roughly every 1.1 seconds while waiting.
                            Thread.Sleep(1117); // sleep by some prime number...
                        }
                    }
                    if (myServiceState == "x")
                    {
                        // The exception goes to the catch below, which treats an unknown service
                        // like a failed query.
                        throw new Exception("Service not found.");
                    }
                }
                catch (Exception ex)
                {
                    // Any query error logs event 89, clears State and sets myServiceState to
                    // waitFor, so the loop exits.
                    EventLog.WriteEntry(thisActionName + ": Can not query service " + thisServiceName + " on host " + thisHostName + ".\r\n" + ex.Message, EventLogEntryType.Error, 89);
                    actionKey.SetValue("State", "");
                    myServiceState = waitFor; // to exit loop
                }
            }
            mxActionThreads.WaitOne();
            // The slot to free is chosen from waitFor: "running" frees "_UpMonitor", and any other
            // value frees "_DownMonitor".
            if (waitFor.ToLower() == "running")
            {
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_UpMonitor");
            }
            else
            {
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_DownMonitor");
            }

            mxActionThreads.ReleaseMutex();
        }

        /// <summary>
        /// One single thread, handles a stopping one single Windows service
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void StopWindowsService(object myParamsDict)
        {
            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisHostName = ((Dictionary<string, string>)myParamsDict)["thisHostName"];
            string thisServiceName = ((Dictionary<string, string>)myParamsDict)["thisServiceName"];
            string thisUID = ((Dictionary<string, string>)myParamsDict)["thisUID"];
            string thisPWD = ((Dictionary<string, string>)myParamsDict)["thisPWD"];
            string thisTimeOut = ((Dictionary<string, string>)myParamsDict)["thisTimeOut"];
            #endregion

            #region get registry
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);
            #endregion

            if (string.IsNullOrEmpty(thisHostName))
            {
                thisHostName = "localhost";
            }

            IPHostEntry thishostEntry;
            try
            {
                // If name resolution fails, event 82 is logged and the "_Down" slot is freed, so
                // the stop can be retried on a later cycle.
                thishostEntry = Dns.GetHostEntry(thisHostName);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(thisActionName + ": Can not stop service " + thisServiceName + " on host " + thisHostName + ".\r\n" + ex.Message, EventLogEntryType.Error, 82);
                mxActionThreads.WaitOne();
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                mxActionThreads.ReleaseMutex();
                return;
            }

            ConnectionOptions connectionOptions;

            // Local targets connect without credentials, the same as in MonitorWindowsService;
            // remote targets use the action's UserID and password.
            if (thishostEntry.HostName == Dns.GetHostEntry("localhost").HostName)
            {
               
                    ConnectionOptions localConnectionoptions = new ConnectionOptions();
                    localConnectionoptions.Impersonation = ImpersonationLevel.Impersonate;
                    localConnectionoptions.Authentication = AuthenticationLevel.PacketPrivacy;
                    localConnectionoptions.EnablePrivileges = true;
                    connectionOptions = localConnectionoptions;
               }
            else
            {
                ConnectionOptions managementConnectionOptions = new ConnectionOptions();
                managementConnectionOptions.Username = thisUID;
                managementConnectionOptions.Password = thisPWD;
                managementConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                managementConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                managementConnectionOptions.EnablePrivileges = true;
               
                connectionOptions = managementConnectionOptions;
            }
            var managementScope = new ManagementScope(@"\\" + thishostEntry.HostName + @"\root\cimv2", connectionOptions);

            // State is marked before the call. While it holds this text, the up branch of
            // checkActions, which needs "stopped", cannot start the service in the middle of a
            // stop.
            actionKey.SetValue("State", "Stopping service");
            try
            {
                WqlObjectQuery managementObjectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service " + " WHERE Name=\"" + (thisServiceName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                var searcher = new ManagementObjectSearcher(managementScope, managementObjectQuery);

                EventLog.WriteEntry(thisActionName + ": Stopping service " + thisServiceName + " on host " + thisHostName + ".", EventLogEntryType.Information, 11);

                foreach (ManagementObject thisService in searcher.Get())
                {
                    // StopService is invoked on each matching service. Success is judged by the
                    // monitor polling State, not by this call's return value.
                    thisService.InvokeMethod("StopService", new object[0]); // no params
                }
                // The caller's dictionary is reused and WaitFor added to it. Each checkActions
                // cycle builds a new dictionary, so the key is not already there.
                Dictionary<string, string> paramsDictMonitor = (Dictionary<string, string>)myParamsDict;
                paramsDictMonitor.Add("WaitFor", "Stopped");

                // The stop monitor uses its own "_DownMonitor" slot, separate from this worker's
                // "_Down" slot.
                mxActionThreads.WaitOne();
                if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_DownMonitor"))
                {
                    if ((myActionThreads[thisAgent + ":" + thisActionName + "_DownMonitor"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                    {
                        myActionThreads.Remove(thisAgent + ":" + thisActionName + "_DownMonitor");
                        myActionThreads.Add(thisAgent + ":" + thisActionName + "_DownMonitor", new Thread(MonitorWindowsService));
                        myActionThreads[thisAgent + ":" + thisActionName + "_DownMonitor"].Start(paramsDictMonitor);
                    }
                }
                else
                {
                    myActionThreads.Add(thisAgent + ":" + thisActionName + "_DownMonitor", new Thread(MonitorWindowsService));
                    myActionThreads[thisAgent + ":" + thisActionName + "_DownMonitor"].Start(paramsDictMonitor);
                }

                mxActionThreads.ReleaseMutex();
            }

            catch (Exception ex)
            {
                EventLog.WriteEntry(thisActionName + ": Can not stop service " + thisServiceName + " on host " + thisHostName + ".\r\n" + ex.Message, EventLogEntryType.Error, 82);
                // A failed query or call logs event 82 and clears State, so no restart is
                // attempted for this action later.
                actionKey.SetValue("State", "");
            }

            // The "_Down" slot is freed whether the stop call succeeded or failed.
            mxActionThreads.WaitOne();
            myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
            mxActionThreads.ReleaseMutex();
        }

        /// <summary>
        /// One single thread, handles a starting one single Windows service
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void StartWindowsService(object myParamsDict)
        {

            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisHostName = ((Dictionary<string, string>)myParamsDict)["thisHostName"];
            string thisServiceName = ((Dictionary<string, string>)myParamsDict)["thisServiceName"];
            string thisUID = ((Dictionary<string, string>)myParamsDict)["thisUID"];
            string thisPWD = ((Dictionary<string, string>)myParamsDict)["thisPWD"];
            string thisTimeOut = ((Dictionary<string, string>)myParamsDict)["thisTimeOut"];
            #endregion

            #region get registry
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);
            #endregion


            if (string.IsNullOrEmpty(thisHostName))
            {
                thisHostName = "localhost";
            }

            // Unlike StopWindowsService, a resolution failure here is not caught.
            IPHostEntry thishostEntry = Dns.GetHostEntry(thisHostName);

            ConnectionOptions connectionOptions;

            if (thishostEntry.HostName == Dns.GetHostEntry("localhost").HostName)
            {

                    ConnectionOptions localConnectionoptions = new ConnectionOptions();
                    localConnectionoptions.Impersonation = ImpersonationLevel.Impersonate;
                    localConnectionoptions.Authentication = AuthenticationLevel.PacketPrivacy;
                    localConnectionoptions.EnablePrivileges = true;
                    connectionOptions = localConnectionoptions;

            }
            else
            {
                ConnectionOptions managementConnectionOptions = new ConnectionOptions();
                managementConnectionOptions.Username = thisUID;
                managementConnectionOptions.Password = thisPWD;
                managementConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                managementConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                managementConnectionOptions.EnablePrivileges = true;

                connectionOptions = managementConnectionOptions;
            }
            var managementScope = new ManagementScope(@"\\" + thishostEntry.HostName + @"\root\cimv2", connectionOptions);

            // While State holds this text, neither the down nor the up service branch in
            // checkActions treats it as "stopped".
            actionKey.SetValue("State", "Starting service");
            try
            {
                WqlObjectQuery managementObjectQuery = new WqlObjectQuery("SELECT * FROM Win32_Service " + " WHERE Name=\"" + (thisServiceName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                var searcher = new ManagementObjectSearcher(managementScope, managementObjectQuery);

                EventLog.WriteEntry(thisActionName + ": Starting service " + thisServiceName + " on host " + thisHostName + ".", EventLogEntryType.Information, 12);

                foreach (ManagementObject thisService in searcher.Get())
                {
                    // StartService is invoked on each matching service; the "_UpMonitor" thread
                    // then waits for "Running".
                    thisService.InvokeMethod("StartService", new object[0]); // no params
                }

                Dictionary<string, string> paramsDictMonitor = (Dictionary<string, string>)myParamsDict;
                paramsDictMonitor.Add("WaitFor", "Running");

                mxActionThreads.WaitOne();
                if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_UpMonitor"))
                {
                    if ((myActionThreads[thisAgent + ":" + thisActionName + "_UpMonitor"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                    {
                        myActionThreads.Remove(thisAgent + ":" + thisActionName + "_UpMonitor");
                        myActionThreads.Add(thisAgent + ":" + thisActionName + "_UpMonitor", new Thread(MonitorWindowsService));
                        myActionThreads[thisAgent + ":" + thisActionName + "_UpMonitor"].Start(paramsDictMonitor);
                    }
                }
                else
                {
                    myActionThreads.Add(thisAgent + ":" + thisActionName + "_UpMonitor", new Thread(MonitorWindowsService));
                    myActionThreads[thisAgent + ":" + thisActionName + "_UpMonitor"].Start(paramsDictMonitor);
                }

                mxActionThreads.ReleaseMutex();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(thisActionName + ": Can not start service " + thisServiceName + " on host " + thisHostName + ".\r\n" + ex.Message, EventLogEntryType.Error, 83);
                // On failure State is cleared, so the up condition in checkActions no longer holds
                // for this action.
                actionKey.SetValue("State", "");
            }

            mxActionThreads.WaitOne();
            // The "_Up" slot is freed in both outcomes, letting later cycles start another worker
            // if the conditions hold.
            myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Up");
            mxActionThreads.ReleaseMutex();

        }

        /// <summary>
        /// execute ssh command and cancel out on error
        /// </summary>
        /// <param name="thisHostName"></param>
        /// <param name="thisUID"></param>
        /// <param name="thisPWD"></param>
        private string executeSSH(string thisHostName, string thisUID, string thisPWD, string thisCommand)
        {
            // The result is either the command's standard output or text starting with "Error: ".
            // Callers test the first six characters case-insensitively for "error:", so a
            // successful command whose output starts that way also counts as a failure.
            string thisOut = "";

            try
            {
                // An SCP session on WinSCP. AcceptNew accepts and caches the host key of a server
                // not seen before, so the first connection needs no preset fingerprint.
                WinSCP.SessionOptions sessionOptions = new WinSCP.SessionOptions
                {
                    Protocol = WinSCP.Protocol.Scp,
                    HostName = thisHostName,
                    UserName = thisUID,
                    Password = thisPWD,
                    SshHostKeyPolicy = WinSCP.SshHostKeyPolicy.AcceptNew
                };

                // The using block disposes the session, which closes the connection after the
                // single command.
                using (WinSCP.Session session = new WinSCP.Session())
                {
                    session.Open(sessionOptions);

                    // The command runs in the remote shell. On failure, WinSCP's error output is
                    // returned with the "Error: " prefix.
                    WinSCP.CommandExecutionResult result = session.ExecuteCommand(thisCommand);

                    if (result.IsSuccess)
                    {
                        thisOut = result.Output;
                    }
                    else
                    {
                        thisOut = "Error: " + result.ErrorOutput;
                    }
                }


            }
            catch (Exception ex)
            {
                // Connection or authentication failures also come back as text, never as
                // exceptions, so callers only need the prefix test.
                thisOut = "Error: " + ex.Message;
            }

            return thisOut;
        }

        /// <summary>
        /// One single thread, handles a shutdown request trying to shutdown one single Unix-Linux system over the network
        /// </summary>
        /// <param name="myParamsDict">Dictionary containing parameters for this action.</param>
        private void StopLinuxWithSSH(object myParamsDict)
        {
            #region Params
            string thisAgent = ((Dictionary<string, string>)myParamsDict)["thisAgent"];
            string thisActionName = ((Dictionary<string, string>)myParamsDict)["thisActionName"];
            string thisHostName = ((Dictionary<string, string>)myParamsDict)["thisHostName"];
            string thisUID = ((Dictionary<string, string>)myParamsDict)["thisUID"];
            string thisPWD = ((Dictionary<string, string>)myParamsDict)["thisPWD"];
            string thisTimeOut = ((Dictionary<string, string>)myParamsDict)["thisTimeOut"];
            #endregion

            #region getMACAddress
            string newState = "";
            RegistryKey actionsKey = myAPCAgentReg.OpenSubKey("Agents\\" + thisAgent + "\\Actions", true);
            RegistryKey actionKey = actionsKey.OpenSubKey(thisActionName, true);

            // get host info
            IPHostEntry thishostEntry;
            try
            {
                thishostEntry = Dns.GetHostEntry(thisHostName);
            }
            catch (Exception ex)
            {
                // If name resolution fails, event 53 is logged and the "_Down" slot is freed for a
                // retry.
                EventLog.WriteEntry("Error executing SSH command on " + thisHostName + ".\r\n" + ex.Message, EventLogEntryType.Error, 53);
                mxActionThreads.WaitOne();
                myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
                mxActionThreads.ReleaseMutex();
                return;
            }

            // check if host is alive and get needed information
            string sshCommand = "ifconfig | grep " + thishostEntry.AddressList[0].ToString() +" -B 1|grep -Eo '[0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}'";
            string subnetCommand = "ifconfig | grep " + thishostEntry.AddressList[0].ToString() +" | grep -oE 'Mask:[0-9.]+'|grep -oE '[0-9.]+'";

            string sshReturn;
            // The MAC query also works as a reachability check: failing it skips the shutdown and
            // records nothing.
            sshReturn =  executeSSH(thishostEntry.HostName, thisUID, thisPWD, sshCommand );

            if ((sshReturn.ToLower() + "      ").Substring(0, 6) != "error:") // continue with shutdown
            {

                string subNetMask = executeSSH(thishostEntry.HostName, thisUID, thisPWD,subnetCommand);
                // Stored in the same "ip/subnet/mac" form as ShutdownWindows. Trailing newlines
                // from the output do not upset StartByWOL, which reads only 12 hex digits and uses
                // byte.Parse, which allows trailing white space.
                newState = thishostEntry.AddressList[0].ToString() + "/" + subNetMask + "/" + sshReturn;

                // "shutdown -P now" asks the remote system to power off at once; the monitor
                // started below confirms whether it went down.
                sshReturn = executeSSH(thishostEntry.HostName, thisUID, thisPWD, "shutdown -P now");
            }
            else
            {
                // Command not successful
                EventLog.WriteEntry("Error executing SSH command on " + thisHostName + ".\r\n" + sshReturn.Substring(6), EventLogEntryType.Error, 53);

            }

            // starting to check for shutdown
            Dictionary<string, string> paramsDictMonitor = new Dictionary<string, string>();
            paramsDictMonitor.Add("thisAgent", thisAgent);
            paramsDictMonitor.Add("thisActionName", thisActionName);
            paramsDictMonitor.Add("thisDirection", "Down");
            paramsDictMonitor.Add("newState", newState);
            paramsDictMonitor.Add("thisTimeOut", thisTimeOut);

            mxActionThreads.WaitOne();
            if (myActionThreads.ContainsKey(thisAgent + ":" + thisActionName + "_Monitor"))
            {
                if ((myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].ThreadState & ThreadState.Stopped) == ThreadState.Stopped)
                {
                    myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Monitor");
                    myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                    myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
                }
            }
            else
            {
                myActionThreads.Add(thisAgent + ":" + thisActionName + "_Monitor", new Thread(CheckOSUpDown));
                myActionThreads[thisAgent + ":" + thisActionName + "_Monitor"].Start(paramsDictMonitor);
            }
            myActionThreads.Remove(thisAgent + ":" + thisActionName + "_Down");
            mxActionThreads.ReleaseMutex();

            #endregion
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public MyUPSMonitor()
        {
            // InitializeComponent runs first and sets ServiceName. CreateSubKey opens
            // HKLM\SOFTWARE\MyUPSMonitor writable, creating it if missing, so the process needs
            // write access to that hive.
            InitializeComponent();
            myAPCAgentReg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\MyUPSMonitor");
            myQueryCycles = new Dictionary<string, Thread>();
            // Entries written through this.EventLog use this source name.
            this.EventLog.Source = "MyUPSMonitor";
            // Enables the OnPause and OnContinue overrides below.
            this.CanPauseAndContinue = true;

        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor. 
        /// In this sample no components or Windows Forms
        /// designer support is necessary. 
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on an explicit Dispose, not from the finalizer
            // path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Start all "Agents"
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            #region This section runs the actual UPS monitors
            // Builds one polling thread per agent. Errors such as a missing Agents key (OpenSubKey
            // returns null) are logged as event 29, and the service keeps running with no pollers.
            try
            {

                // will hold the actual work thread for each UPS

                myQueryCycles.Clear();

                // Each subkey of Agents names one agent, and its name is passed as the start
                // argument to runchecks.
                RegistryKey myUPSMonitor = this.myAPCAgentReg.OpenSubKey("Agents");
                // Capture and read all individual agents
                string[] myUPSAgents;
                myUPSAgents = myUPSMonitor.GetSubKeyNames();

                for (int n = 0; n < myUPSAgents.Length; n++)
                {
                    // parse the sub-registry folders
                    string thisAgentName;
                    thisAgentName = myUPSAgents[n];
                    // The dictionary is cleared first, so keys from an earlier start cannot
                    // collide with Add; registry subkey names are unique.
                    myQueryCycles.Add(thisAgentName, new Thread(runchecks));
                    myQueryCycles[thisAgentName].Start(thisAgentName);
                }
            }
            catch (Exception ex)
            {
                this.EventLog.WriteEntry("MyUPSMonitor Exception while starting:\r\n" + ex.Message, EventLogEntryType.Error, 29);
            }
            #endregion

        }


        /// <summary>
        /// Stop "agents"
        /// </summary>
        protected override void OnStop()
        {
            // Only the polling threads are aborted. Action and monitor threads in myActionThreads
            // are left running.
            foreach (Thread myUPSThread in this.myQueryCycles.Values)
                myUPSThread.Abort();
        }

        protected override void OnPause()
        {
            // Pause stops polling the same way as OnStop, so no new actions are triggered until
            // OnContinue.
            foreach (Thread myUPSThread in this.myQueryCycles.Values)
                myUPSThread.Abort();
            base.OnPause();
        }

        protected override void OnContinue()
        {
            // will hold the actual work thread for each UPS
            myQueryCycles.Clear();

            // The agents are enumerated again, so agents added or removed while paused take
            // effect. Unlike OnStart, failures here are not caught.
            RegistryKey myUPSMonitor = this.myAPCAgentReg.OpenSubKey("Agents");
            // Capture and read all individual agents
            string[] myUPSAgents;
            myUPSAgents = myUPSMonitor.GetSubKeyNames();

            for (int n = 0; n < myUPSAgents.Length; n++)
            {
                // parse the sub-registry folders
                string thisAgentName;
                thisAgentName = myUPSAgents[n];
                myQueryCycles.Add(thisAgentName, new Thread(runchecks));
                myQueryCycles[thisAgentName].Start(thisAgentName);
            }
            base.OnContinue();
        }


        /// <summary>
        /// try stopping a service on a remote computer using Service Control Manager library. 
        /// If remote, must supply user/password. Let this function manage credentials.
        /// </summary>
        /// <param name="hostName">computer name or IP address</param>
        /// <param name="serviceName">The service name</param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns>True if service stopped and False for error connecting or stopping service</returns>
        private bool actionStopService(string myAgentName, string hostName, string serviceName, string userName, string password, int timeOutSec)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());

            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionStopService(myAgentName, serviceName, timeOutSec);
            }
            else
            {
                // The product is zero when either the trimmed user or the trimmed password is
                // empty. In that case the remote call runs under the service's own account.
                if (userName.Trim().Length * password.Trim().Length == 0)
                {
                    return actionStopService(myAgentName, hostName, serviceName, timeOutSec);
                }
                else
                {
                    bool myNetworkConnectionOk = false;
                    MyNetworkConnection myConnection;
                    try
                    {
                        // The connection object is built from host, user and password. If
                        // construction throws, event 10 is logged and false returned.
                        myConnection = new MyNetworkConnection(hostName, userName, password);
                        myNetworkConnectionOk = true;
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry(myAgentName + " Error connecting to remote system:" + hostName + "\r\n\r\nException:\r\n" + ex.Message , EventLogEntryType.Error, 10);
                        return false;
                    }

                    if (!myNetworkConnectionOk)
                    {
                        return false;
                    }


                    try
                    {
                        ServiceController mySvc = new ServiceController(serviceName, hostName);
                        mySvc.Stop();
                        // WaitForStatus throws when the timeout (days, hours, minutes, seconds)
                        // passes without the status being reached, so a slow stop returns false
                        // with event 12.
                        mySvc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, timeOutSec));
                        // we made the connection, now drop it
                        myConnection.Dispose();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry(myAgentName + " Error stopping remote service: \"" + serviceName + "\" on " + hostName + "\r\n\r\n Exception:\r\n" + ex.Message , EventLogEntryType.Error, 12);
                        // The connection object is disposed on both success and failure of the
                        // stop.
                        myConnection.Dispose();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// try stopping a service on a remote computer, uses current user and privilege to stop the service
        /// </summary>
        /// <param name="myAgentName"> the description of the action to stop</param>
        /// <param name="hostName">the host where the service will be stopped</param>
        /// <param name="serviceName">the service to be stopped</param>
        /// <param name="timeOutSec">time-out for the service to stop</param>
        private bool actionStopService(string myAgentName, string hostName, string serviceName, int timeOutSec)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());

            // Same local-name test as the credentialed overload, so a local name given here also
            // goes to the local overload.
            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionStopService(myAgentName, serviceName, timeOutSec);
            }
            else
            {

                try
                {
                    ServiceController mySvc = new ServiceController(serviceName, hostName);
                    mySvc.Stop();
                    // The remote stop uses the current account; a timeout or access error returns
                    // false with event 12.
                    mySvc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, timeOutSec));
                    return true;
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(myAgentName + " Error stopping remote service: \"" + serviceName + "\" on " + hostName + "\r\n\r\n Exception:\r\n" + ex.Message , EventLogEntryType.Error, 12);
                    return false;
                }
            }
        }

        /// <summary>
        /// try stopping a service on the local computer, uses current user and privilege to stop the service
        /// </summary>
        /// <param name="myAgentName"> the description of the action to stop</param>
        /// <param name="serviceName">the service to be stopped</param>
        /// <param name="timeOutSec">time-out for the service to stop</param>
        private bool actionStopService(string myAgentName, string serviceName, int timeOutSec)
        {

            try
            {
                ServiceController mySvc = new ServiceController(serviceName);
                mySvc.Stop();
                // TimeSpan(0, 0, 0, timeOutSec) is timeOutSec seconds; reaching it without a stop
                // throws into the catch, which logs event 11.
                mySvc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, timeOutSec));
                return true;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(myAgentName + " Error stopping local service: " + serviceName + "\r\n\r\n Exception:\r\n" + ex.Message , EventLogEntryType.Error, 11);
                return false;
            }
        }

        /// <summary>
        /// try starting a service on a remote computer using Service Control Manager library. 
        /// If remote, must supply user/password. Let this function manage credentials.
        /// </summary>
        /// <param name="hostName">computer name or IP address</param>
        /// <param name="serviceName">The service name</param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns>True if service started and False for error connecting or starting service</returns>
        private bool actionStartService(string myAgentName, string hostName, string serviceName, string userName, string password, int timeOutSec)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());


            // Mirrors the stop overloads: local names go to the local start, blank credentials go
            // to the current-account remote start.
            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionStartService(myAgentName, serviceName, timeOutSec);
            }
            else
            {
                if ((userName.Trim().Length * password.Trim().Length) == 0)
                {
                    return actionStartService(myAgentName, hostName, serviceName, timeOutSec);
                }
                else
                {
                    bool myNetworkConnectionOk = false;
                    MyNetworkConnection myConnection;

                    try
                    {
                        myConnection = new MyNetworkConnection(hostName, userName, password);
                        myNetworkConnectionOk = true;
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry(myAgentName + " Error connecting to remote system:" + hostName + "\r\n\r\nException:\r\n" + ex.Message, EventLogEntryType.Error, 10);
                        return false;
                    }

                    if (!myNetworkConnectionOk)
                    {
                        return false;
                    }

                    try
                    {
                        ServiceController mySvc = new ServiceController(serviceName, hostName);
                        mySvc.Start();
                        // Waits up to timeOutSec seconds for Running. A timeout logs event 13 and
                        // returns false.
                        mySvc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, timeOutSec));
                        // we made the connection, now drop it
                        myConnection.Dispose();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry(myAgentName + " Error starting remote service: \"" + serviceName + "\" on " + hostName + "\r\n\r\n Exception:\r\n" + ex.Message, EventLogEntryType.Error, 13);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// try starting a service on a remote computer, uses current user and privilege to start the service
        /// </summary>
        /// <param name="myAgentName"> the description of the action to start</param>
        /// <param name="hostName">the host where the service will be started</param>
        /// <param name="serviceName">the service to be started</param>
        /// <param name="timeOutSec">time-out for the service to start</param>
        private bool actionStartService(string myAgentName, string hostName, string serviceName, int timeOutSec)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());

            // Same local-name list and test as the other overloads.
            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionStartService(myAgentName, serviceName, timeOutSec);
            }
            else
            {

                try
                {
                    ServiceController mySvc = new ServiceController(serviceName, hostName);
                    mySvc.Start();
                    mySvc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, timeOutSec));
                    return true;
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(myAgentName + " Error starting remote service: \"" + serviceName + "\" on " + hostName + "\r\n\r\n Exception:\r\n" + ex.Message, EventLogEntryType.Error, 13);
                    return false;
                }
            }
        }

        /// <summary>
        /// try starting a service on the local computer, uses current user and privilege to start the service
        /// </summary>
        /// <param name="myAgentName"> the description of the action to start</param>
        /// <param name="serviceName">the service to be started</param>
        /// <param name="timeOutSec">time-out for the service to start</param>
        private bool actionStartService(string myAgentName, string serviceName, int timeOutSec)
        {

            try
            {
                ServiceController mySvc = new ServiceController(serviceName);
                mySvc.Start();
                // A local start that does not reach Running in time logs event 14 and returns
                // false.
                mySvc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, timeOutSec));
                return true;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(myAgentName + " Error starting local service: " + serviceName + "\r\n\r\n Exception:\r\n" + ex.Message, EventLogEntryType.Error, 14);
                return false;
            }
        }

        /// <summary>
        /// try shutting down a local computer, uses current user and privilege to shut it down
        /// </summary>
        /// <param name="myAgentName"> the description of the action</param>
        private bool actionShutdown(string myAgentName)
        {

            try
            {
                // Runs shutdown.exe with /s /t 0, an immediate shutdown of this machine. True
                // means only that the process was launched.
                System.Diagnostics.Process.Start("shutdown", "/s /t 0");
                return true;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(myAgentName + " Error shutting down local system! \r\n Exception:\r\n" + ex.Message , EventLogEntryType.Error, 9);
                return false;
            }
        }

        /// <summary>
        /// try shutting down a remote computer, uses current user and privilege to shut it down
        /// </summary>
        /// <param name="myAgentName"> the description of the action</param>
        /// <param name="hostName">the host to be shut down</param>
        private bool actionShutdown(string myAgentName, string hostName)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());

            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionShutdown(myAgentName);
            }
            else
            {

                try
                {
                    // /m \\host targets a remote machine. Quotes are stripped from the host name
                    // so it cannot break out of the quoted argument.
                    System.Diagnostics.Process.Start("shutdown", "/s /t 0 /m \"\\\\" + hostName.Replace("\"", "") + "\"");
                    return true;
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(myAgentName + " Error shutting down remote system " + hostName + "! \r\n Exception:\r\n" + ex.Message, EventLogEntryType.Error, 9);
                    return false;
                }
            }
        }

        /// <summary>
        /// try shutting down a remote computer with the given credentials
        /// </summary>
        /// <param name="myAgentName"> the description of the action</param>
        /// <param name="hostName">the host to be shut down</param>
        private bool actionShutdown(string myAgentName, string hostName, string userName, string password)
        {
            List<string> localNetwork = new List<string>();
            localNetwork.Add("");
            localNetwork.Add("localhost");
            localNetwork.Add("127.0.0.1");
            localNetwork.Add(System.Environment.MachineName.ToLower());

            if (localNetwork.Contains(hostName.ToLower()))
            {
                return actionShutdown(myAgentName);
            }
            else
            {
                if ((userName.Trim().Length * password.Trim().Length) == 0)
                {
                    return actionShutdown(myAgentName, hostName);
                }
                else
                {
                    bool myNetworkConnectionOk = false;

                    try
                    {
                        // The connection is set up before shutdown.exe runs; a failure in
                        // construction logs event 10 and returns false.
                        MyNetworkConnection myConnection = new MyNetworkConnection(hostName, userName, password);
                        myNetworkConnectionOk = true;
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry(myAgentName + " Error connecting to remote system:" + hostName + "\r\n\r\nException:\r\n" + ex.Message , EventLogEntryType.Error, 10);
                        return false;
                    }

                    if (!myNetworkConnectionOk)
                    {
                        return false;
                    }
                    
                    try
                    {
                        // The remote shutdown command is the same as in the two-argument overload;
                        // true again means only that the process was launched.
                        System.Diagnostics.Process.Start("shutdown", "/s /t 0 /m \"\\\\" + hostName.Replace("\"", "") + "\"");
                        return true;
                    }
                    catch (Exception ex2)
                    {
                        EventLog.WriteEntry(myAgentName + " Error shutting down remote system " + hostName + "! \r\n Exception:\r\n" + ex2.Message , EventLogEntryType.Error, 9);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends a wake on lan packet over a LAN to start a computer
        /// </summary>
        /// <param name="macAddress">the mac address of the computer to be started</param>
        private bool actionStartSystem(string myAgentName, string macAddress)
        {
            // Lower-cases the MAC and keeps only hex digits, so "AA-BB-CC-DD-EE-FF" becomes
            // "aabbccddeeff".
            string cleanMAC = new Regex("[^0-9a-f]").Replace(macAddress.ToLower(), "");

            // start the client computer			
            UdpClient myClient = new UdpClient();
            // Broadcast must be enabled on the socket before sending to a broadcast address.
            myClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            myClient.Connect(new IPAddress(0xffffffffL), 65534);

            // WOL Packet
            int thisByte=0;
            // Same layout as in StartByWOL: 6 bytes of 0xFF, then the MAC 16 times (102 bytes),
            // with the rest of the 1024 bytes left zero.
            byte[] magicWOL=new byte[1024];

            for (int b = 0; b <= 5; b++)
            {
                // the first part are 6 * 255
                magicWOL[thisByte++] = 255;
            }
            for (int b = 0; b <= 15; b++)
            {
                // the mac is 16 times in the packet
                int newIndex = 0;
                for (int m = 0; m <= 5; m++)
                {
                    // A cleaned MAC with fewer than 12 hex digits makes Substring throw, and this
                    // method has no catch.
                    magicWOL[thisByte++] = byte.Parse(cleanMAC.Substring(newIndex, 2), NumberStyles.HexNumber);
                    newIndex = newIndex + 2;
                }
            }

            // send packet
            EventLog.WriteEntry(myAgentName + " Starting remote system with MAC: " + macAddress + " (" + cleanMAC + ").", EventLogEntryType.Information, 3);
            
             // The whole 1024-byte buffer is sent. The method returns true once Send returns, with
             // no check that the machine woke.
             myClient.Send(magicWOL, 1024);

            return true;
        }
    }
}
