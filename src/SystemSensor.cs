/*
 * A console check that reads a storage node's health and performance counters and prints them as
 * one XML sensor result. It registers the accepted arguments on the shared Config singleton,
 * parses them, and connects with the resulting host, credentials, port, HTTPS flag and timeout. It
 * queries the ONTAP and API versions, then fetches one dictionary of system counters and turns
 * each entry into a result channel. CPU load is a delta between two runs: the previous raw
 * counters come from a per-sensor cache setting and the current ones are written back to it
 * afterwards. Any failure is caught and printed as an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NetApp.Manage;
using NetAppOntapAPI;
using NetAppUtils;

namespace Lordalix
{
    /// <summary>
    /// Has only the static Main entry point; each run performs one query and writes one result to
    /// standard output.
    /// </summary>
    class SystemSensor
    {

        /// <summary>
        /// These keys are used both to read the server's counter dictionary and to name the values
        /// kept in the cache setting, so the two must stay in step.
        /// </summary>
        static readonly string PROC_BUSY     = "total_processor_busy";
        static readonly string ELAPSED_TIME  = "cpu_elapsed_time";
        
        /// <summary>
        /// The flow is: parse arguments, connect, read versions, read counters, emit channels,
        /// compute CPU from cached counters, print.
        /// </summary>
        static void Main(string[] args)
        {

            List<NaElement> vifList = new List<NaElement>();
            List<ResultCounter> legacyResults = new List<ResultCounter>();

            // Assigned on every path (parse error, success, or one of the catch blocks) before it
            // is printed.
            Xml.Prtg prtg;

            Config.Config conf = Config.Config.Instance;
            conf.Items.Add(new Config.ConfigItem("Host", "host", "The host address of the server", true));
            conf.Items.Add(new Config.ConfigItem("User", "user", "The user to login", true));
            conf.Items.Add(new Config.ConfigItem("Password", "password", "The password for login", true));
            // Defaults to 443; values outside 1..65535 are limited by the Minimum and Maximum
            // bounds.
            conf.Items.Add(new Config.ConfigItemInteger("Port", "port", "The port of the server", 443)
            {
                Minimum = 1,
                Maximum = 65535
            });
            conf.Items.Add(new Config.ConfigItem("SensorID", "sensorid", "The ID of the sensor", true));
            conf.Items.Add(new Config.ConfigItem("NodeUUID", "nodeuuid", "Node UUID", false));
            // Kept as an integer and turned into a bool by Convert.ToBoolean further down, so 0
            // gives false and any other number gives true.
            conf.Items.Add(new Config.ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            conf.Items.Add(new Config.ConfigItem("Debug", "debug", "Path to debug log", false));
            conf.Items.Add(new Config.ConfigItem("Cache", "cache", "Path to cache directory", false));
            // The default of 60 is passed unchanged to the NetAppServer constructor.
            conf.Items.Add(new Config.ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));

            String error;
            // If parsing fails, an error result is printed and Main returns before any connection
            // or logger is created.
            if (!conf.parseArguments(args, out error))
            {
                prtg = new Xml.Prtg("Error " + error, true);
                Console.WriteLine(prtg);
                return;
            }

            bool isLegacy = false;

            string host     = conf["Host"]      as string;
            string login    = conf["User"]      as string;
            string pw       = conf["Password"]  as string;
            // Lookups mix the display names ("Host") and the lowercase keys ("port", "sensorid");
            // both forms are used against the same Config.
            int port        = (int)conf["port"];
            string sensorId = conf["sensorid"]  as string;
            bool useHttps   = Convert.ToBoolean(conf["https"]);

            // Created before the try block so every catch handler below can write to it.
            Lordalix.Logging.Logger logger = Utils.CreateLogger(conf);

            String cacheDir = conf["Cache"] as string;

            int timeout = (int)conf["Timeout"];

            try
            {
                /* Parameter:  
                 *
                 * -Host={host} 
                 * -User={username} 
                 * -Password={password} 
                 * -SensorID={sensorid} 
                 * -Port={port}
                 * -NodeUUID={node_uuid}
                 * -HTTPS={1 oder 0}
                 * -Debug=c:\temp\log.txt
                 * -Cache=%ProgramData%\NetApp\Cache
                 * -Timeout=%timeout
                 *
                 */

                NetAppServer server = new NetAppServer(host, port, login, pw, useHttps, timeout, ref logger);
                logger.Debug(string.Format("Server: {0}",server.Info()));
                
                // ermittle Version von Ontap 
                Dictionary<string, string> version = server.getVersion();
                // The second argument of Utils.Convert is a label for the value being converted.
                int generation = Utils.Convert<int>(version["generation"], "gen");
                int major = Utils.Convert<int>(version["major"], "major");
                int minor = Utils.Convert<int>(version["minor"], "minor");

                //
                // Finde die API Version heraus
                //
                Dictionary<string, string> apiVersion = server.getAPIVersion();
                int api_major = Utils.Convert<int>(apiVersion["major-version"], "api_major");
                int api_minor = Utils.Convert<int>(apiVersion["minor-version"], "api_minor");
                logger.Debug(string.Format("Ontapi: {0}.{1}", api_major, api_minor));

                /////////////////////////////// AB 8.3 UNSUPPORTED PART /////////////////////////////

                if (generation == 8 && major < 3)
                {
                    // Only generation 8 with major below 3 counts as legacy: 8.2 turns legacy mode
                    // on, while 8.3 or any 9.x does not.
                    isLegacy = true;
                    logger.Debug("Switched to legacy mode major < 3.x \n");
                }

                /////////////////////////////// AB 8.3 UNSUPPORTED PART /////////////////////////////

                string node = conf["nodeuuid"] as string;
                // The node UUID argument is optional, so node may be null here.
                Dictionary<String, String> results = server.getSystemCounter(node);

                // The status text starts as "OK"; the fan and power-supply sections below may
                // replace it with a failure message.
                prtg = new Xml.Prtg("OK");

                /////////////////////////////// AB 8.3 UNSUPPORTED PART /////////////////////////////
                
                // Memory
                if (!isLegacy)
                {
                    // Read only outside legacy mode; in every other section a missing key throws
                    // KeyNotFoundException, which ends in the generic "Error" handler.
                    double memory_values = Utils.Convert<double>(results["memory"], "memory");

                    // Converts megabytes to bytes, e.g. 4096 MB becomes 4294967296.
                    memory_values *= 1048576; // MB Byte

                    var memory = new Xml.Result("Memory", memory_values) { Unit = Xml.UnitType.BytesDisk, DecimalMode = Xml.DecimalModeType.Float };
                    prtg.Results.Add(memory);
                }
                //////////////////////////////////////////////////////////////////////////////////


                // Uptime
                double uptime_values = Utils.Convert<double>(results["uptime"], "uptime");

                var uptime = new Xml.Result("Uptime", uptime_values) { Unit = Xml.UnitType.TimeSeconds, DecimalMode = Xml.DecimalModeType.Float };
                prtg.Results.Add(uptime);

                // Spares
                ulong spare_size_useable_values = Utils.Convert<ulong>(results["spare_size_useable"], "spare_size_useable");

                var spare_size_useable = new Xml.Result("Spare size usable", (float) spare_size_useable_values) { Unit = Xml.UnitType.BytesDisk, DecimalMode = Xml.DecimalModeType.Float };
                prtg.Results.Add(spare_size_useable);


                // Spare disks low
                ulong count_spare_disks_values = Utils.Convert<ulong>(results["count_spare_disks"], "count_spare_disks");

                // Exact, case-sensitive match: only the string "true" counts as low; "True" or
                // anything else gives false.
                bool spareDisks = results["spareDisks"].Equals("true");

                // Reports 2 when spares are low and 1 otherwise; the yes/no lookup maps these
                // numbers to states.
                var spare_disks = new Xml.Result("Spare disks low", spareDisks ? 2 : 1)
                {
                    Unit = Xml.UnitType.Custom,
                    DecimalMode = Xml.DecimalModeType.Float,
                    ValueLookup = "prtg.standardlookups.yesno.statenook"
                };

                prtg.Results.Add(spare_disks);

                // Spare disks #
                var spare_disks_num = new Xml.Result("Spare disks #", (float) count_spare_disks_values)
                {
                    Unit = Xml.UnitType.Count,
                    DecimalMode = Xml.DecimalModeType.Float
                };

                prtg.Results.Add(spare_disks_num);

                // Node Status

                int nodeStatus = -1;

                // Exact string "true" gives 1; any other value, including a missing-but-empty
                // string, gives 0.
                if (results["is-node-healthy"].Equals("true"))
                {
                    nodeStatus = 1;
                } else
                {
                    nodeStatus = 0;
                }

                var node_status = new Xml.Result("Node Health", nodeStatus)
                {
                    Unit = Xml.UnitType.Custom,
                    LimitMode = true,
                    LimitMaxWarning = 1,
                    ValueLookup = "prtg.standardlookups.netapp.healthstate"
                };

                prtg.Results.Add(node_status);

                // Temperature

                bool env_over_temp = Utils.Convert<bool>(results["env-over-temperature"], "Temperature");

                // Over temperature reports 1 and normal reports 0 for the temperature-state
                // lookup.
                if (env_over_temp.Equals(true))
                {
                    var temp = new Xml.Result("Temperature", 1)
                    {
                        Unit = Xml.UnitType.Custom,
                        ValueLookup = "prtg.standardlookups.netapp.tempstate"
                    };

                    prtg.Results.Add(temp);
                } else
                {
                    var temp = new Xml.Result("Temperature", 0)
                    {
                        Unit = Xml.UnitType.Custom,
                        ValueLookup = "prtg.standardlookups.netapp.tempstate"
                    };

                    prtg.Results.Add(temp);
                }

                // Fans

                int failedFans = Utils.Convert<int>(results["env-failed-fan-count"], "Failed Fans");

                // With at least one failed fan, the server's fan message replaces the status text.
                if (failedFans > 0) // Falls Fehler vorliegen
                {
                    prtg.Text = results["env-failed-fan-message"];
                }

                // The warning limit is set at 1 and the error limit at 2.
                var fans = new Xml.Result("Failed Fans", failedFans)
                {
                    Unit = Xml.UnitType.Count,
                    LimitMode = true,
                    LimitMaxWarning = 1,
                    LimitMaxError = 2
             
                };

                prtg.Results.Add(fans);

                // Power

                int failedPSUs = Utils.Convert<int>(results["env-failed-power-supply-count"], "Failed PSU");

                if (failedPSUs > 0)
                {
                    // This assignment runs after the fan section, so when both fans and power
                    // supplies fail, the power-supply message is the one shown.
                    prtg.Text = results["env-failed-power-supply-message"];
                }

                var psu = new Xml.Result("Failed PSU", failedPSUs)
                {
                    Unit = Xml.UnitType.Count,
                    LimitMode = true,
                    LimitMaxWarning = 1,
                    LimitMaxError = 2

                };

                prtg.Results.Add(psu);

                // NVRAM Battery

                if (results["nvram-battery-status"].Equals("battery_ok"))
                {
                    var bat = new Xml.Result("NVRAM Battery", 0)
                    {
                        Unit = Xml.UnitType.Custom,
                        ValueLookup = "prtg.standardlookups.netapp.batterystate"
                    };

                    prtg.Results.Add(bat);
                }
                else
                {
                    var bat = new Xml.Result("NVRAM Battery", 1)
                    {
                        Unit = Xml.UnitType.Custom,
                        ValueLookup = "prtg.standardlookups.netapp.batterystate"
                    };

                    prtg.Results.Add(bat);
                }

                int num_processors = Utils.Convert<int>(results["num_processors"], "num_processors");
                double proc_busy = Utils.Convert<double>(results[PROC_BUSY], PROC_BUSY);
                double elapsed = Utils.Convert<double>(results[ELAPSED_TIME], ELAPSED_TIME);

                // The cache entry is named after the sensor ID, so each sensor keeps its own
                // previous counter values.
                SensorSetting setting = Utils.findCounterHistory(cacheDir, "Cache of Sensor " + sensorId);
                // Both counters are seeded with "0" only when neither exists yet.
                if (!setting.CounterExists(PROC_BUSY) && !setting.CounterExists(ELAPSED_TIME))
                {
                    setting.AddCounter(PROC_BUSY, "0");
                    setting.AddCounter(ELAPSED_TIME, "0");
                }

                // bei erstem Start sind die Werte bei 0
                if (setting.GetCounter<long>(PROC_BUSY) > 0 && setting.GetCounter<long>(ELAPSED_TIME) > 0
                    && proc_busy >= setting.GetCounter<double>(PROC_BUSY) && elapsed > setting.GetCounter<double>(ELAPSED_TIME))
                {

                    double proc_busy_old = setting.GetCounter<double>(PROC_BUSY);
                    double elapsed_old = setting.GetCounter<double>(ELAPSED_TIME);


                    // Busy time consumed divided by time elapsed, spread over all processors: a
                    // busy delta of 600000 over an elapsed delta of 1000000 on 4 processors gives
                    // 100 * 0.6 / 4 = 15.
                    double cpu_util = 100.0d * ((proc_busy - proc_busy_old) / (elapsed - elapsed_old) / num_processors);

                    // The cast to int drops the fraction, so 15.9 is reported as 15.
                    var cpu = new Xml.Result("CPU", (int) cpu_util)
                    {
                        Unit = Xml.UnitType.Percent,
                        DecimalMode = Xml.DecimalModeType.Float,
                        LimitMode = true,
                        LimitMaxWarning = 80,
                        LimitMaxError = 90
                    };

                    prtg.Results.Add(cpu);
                }

                
                // Stored whether or not a CPU value was emitted, so the next run always diffs
                // against this run's counters.
                setting.SetCounter(PROC_BUSY, proc_busy.ToString());
                setting.SetCounter(ELAPSED_TIME, elapsed.ToString());
                ///////////////////////////// ENDE AB 8.3 UNSUPPORTED PART /////////////////////////////
                
                Console.WriteLine(prtg.ToString());

            }
            catch (TimeoutException tex)
            {
                // The catch blocks run from most specific to most general; each logs what it knows
                // and prints an error result instead of letting the exception escape.
                prtg = new Xml.Prtg("Timeout " + tex.Message, true);
                Console.WriteLine(prtg.ToString());
            }
            catch (NetApp.Manage.NaAuthException ex)
            {
                logger.Error(String.Format("Auth Error Exception: {0}", ex.Message));
                // The inner exception is logged only when present, to avoid dereferencing null.
                if (ex.InnerException != null)
                {
                    logger.Error(String.Format("Auth Error Exception Inner Exception: {0}", ex.InnerException.Message));
                }
                // The message contains no server detail; the specifics go only to the log.
                prtg = new Xml.Prtg("Bad login/password ", true);
                Console.WriteLine(prtg.ToString());
            }
            catch (NetApp.Manage.NaApiFailedException ex)
            {
                logger.Error(String.Format("API Failed Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                {
                    logger.Error(String.Format("API Failed Exception Inner Exception: {0}", ex.InnerException.Message));
                }
                prtg = new Xml.Prtg("API failed", true);
                Console.WriteLine(prtg.ToString());
            }
            catch (NetApp.Manage.NaProtocolException ex)
            {
                logger.Error(String.Format("Protocol Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                {
                    logger.Error(String.Format("Protocol Error Exception Inner Exception: {0}", ex.InnerException.Message));
                }
                prtg = new Xml.Prtg("Protocol Error", true);
                Console.WriteLine(prtg.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                {
                    logger.Error(String.Format("Error Exception Inner Exception: {0}", ex.InnerException.Message));
                }
                prtg = new Xml.Prtg("Error", true);
                Console.WriteLine(prtg.ToString());
            }

            // Waits for Enter only when a debugger is attached, so the console stays open; normal
            // runs exit right after printing.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.ReadLine();
            }

        } // Ende Main

    }
} // Ende Namespace
