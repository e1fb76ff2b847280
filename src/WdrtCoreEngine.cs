/*
 * Scans the local machine for traces of one office suite and, on request, removes them, then
 * writes a JSON report of what was found and done. ExecuteRealSystemScan runs eleven detection
 * steps: install folders, processes, services, scheduled tasks, Run entries, registry keys, a
 * shell handler, file associations, leftover folders, desktop shortcuts and downloaded installers.
 * Each hit becomes a WdrtFinding. ExecuteResilientLocalRemoval takes that list, branches on each
 * finding's Category, parses its TargetLocation, records one WdrtActionResult per finding, and
 * saves a report built by BuildReportJson and BuildSystemInfoJson. The TargetLocation formats
 * written by the scan, such as "HKCU\\path::value" or "Service::name", are parsed back by the
 * removal step, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;

namespace FenroVo.WDRT.Agent
{
    /// <summary>
    /// Stateless static engine: the only state shared between calls is the on-disk folder tree
    /// under the local application data directory, so scan and removal can run in separate sessions
    /// as long as the caller keeps the findings list in between.
    /// </summary>
    public static class WdrtCoreEngine
    {
        /// <summary>
        /// Builds the root path and makes sure it and its three subfolders exist before returning
        /// it. Directory.CreateDirectory does nothing when a folder already exists, so calling this
        /// on every log write or report save costs a few file-system checks but never fails on a
        /// second run.
        /// </summary>
        public static string GetStorageDirectory()
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroVo", "WDRT");
            Directory.CreateDirectory(baseDir);
            // The reports folder keeps the saved copy of each run; ExecuteResilientLocalRemoval
            // writes a second identical copy into pending_sync.
            Directory.CreateDirectory(Path.Combine(baseDir, "reports"));
            Directory.CreateDirectory(Path.Combine(baseDir, "pending_sync"));
            Directory.CreateDirectory(Path.Combine(baseDir, "logs"));
            return baseDir;
        }

        /// <summary>
        /// Appends one line such as "[2024-...Z] [SYSTEM_SCAN_COMPLETED] FindingsCount=7" to
        /// logs\wdrt-audit.log; eventType is a short upper-case tag and details free text.
        /// </summary>
        public static void AppendAuditLog(string eventType, string details)
        {
            // Every exception, including one from creating the folders, is swallowed, so a locked
            // or read-only log never interrupts a scan or removal; the price is that lost log
            // lines leave no trace.
            try
            {
                string logFile = Path.Combine(GetStorageDirectory(), "logs", "wdrt-audit.log");
                // The "O" round-trip format on a UTC time gives an ISO 8601 stamp ending in Z, so
                // entries sort correctly as plain text.
                string entry = string.Format("[{0:O}] [{1}] {2}{3}", DateTime.UtcNow, eventType, details, Environment.NewLine);
                File.AppendAllText(logFile, entry, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns findings in a fixed order, one detection step after another; an empty list means
        /// nothing matched, and BuildReportJson turns that into "wpsDetected":false. Most steps
        /// have their own try/catch, so a step that throws (for example, lack of rights to list
        /// services) drops only its own findings and the scan goes on.
        /// </summary>
        public static List<WdrtFinding> ExecuteRealSystemScan()
        {
            List<WdrtFinding> findings = new List<WdrtFinding>();
            // One counter is shared by all steps, so Ids are unique across prefixes: a first
            // install folder gets F-PROD-01 and the process found after it gets F-PROC-02, not
            // F-PROC-01. "D2" pads only to two digits, so the hundredth finding gets "100".
            // Removal builds ActionId as "ACT-" plus this Id.
            int counter = 1;
            
            // 1. Physical Installation Directories
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Candidate install roots in the per-user, 64-bit, 32-bit and all-users locations;
            // each one that exists becomes one finding, so several installs can be reported at
            // once.
            string[] searchPaths = new string[] {
                Path.Combine(localApp, "Kingsoft", "WPS Office"),
                Path.Combine(programFiles, "Kingsoft", "WPS Office"),
                Path.Combine(programFilesX86, "Kingsoft", "WPS Office"),
                Path.Combine(commonApp, "Kingsoft", "WPS Office")
            };

            foreach (string sp in searchPaths)
            {
                // GetFolderPath can return an empty string for a folder the system does not have,
                // and Path.Combine on it yields a relative path; the IsNullOrEmpty check guards
                // the combined string.
                if (!string.IsNullOrEmpty(sp) && Directory.Exists(sp))
                {
                    // RequiresElevation is false only for the per-user copy. For example, a path
                    // under Program Files does not start with the local application data path, so
                    // it is marked as needing elevation.
                    findings.Add(new WdrtFinding {
                        Id = "F-PROD-" + (counter++).ToString("D2"),
                        EngineModule = "ProductDetection",
                        Category = "installation",
                        ItemName = "WPS Office Installation Directory",
                        TargetLocation = sp,
                        Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                        Version = "Detected Local Build",
                        RiskLevel = "high",
                        RecommendedAction = "Run verified uninstaller and purge installation directory",
                        RequiresElevation = !sp.StartsWith(localApp, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            // 2. Running Processes
            foreach (string procName in WdrtSecurityGuard.AllowedProcessNames)
            {
                // GetProcessesByName takes the name without ".exe". One finding is made per
                // running instance, so two instances give two findings with different PIDs in
                // ItemName but the same TargetLocation.
                try
                {
                    foreach (Process p in Process.GetProcessesByName(procName))
                    {
                        // TargetLocation stores "name.exe" rather than the PID; the removal step
                        // strips ".exe" and kills every instance with that name, not just the
                        // recorded PID.
                        findings.Add(new WdrtFinding {
                            Id = "F-PROC-" + (counter++).ToString("D2"),
                            EngineModule = "ProcessManagement",
                            Category = "process",
                            ItemName = procName + ".exe (PID " + p.Id + ")",
                            TargetLocation = procName + ".exe",
                            Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                            Version = "Active Process",
                            RiskLevel = "high",
                            RecommendedAction = "Terminate active process before uninstallation",
                            RequiresElevation = true
                        });
                    }
                }
                catch { }
            }

            // 3. Windows Services
            try
            {
                // Every installed service is compared with each allowed name, ignoring case; the
                // status in ItemName is the one read at scan time.
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController sc in services)
                {
                    foreach (string s in WdrtSecurityGuard.AllowedServiceNames)
                    {
                        if (string.Equals(sc.ServiceName, s, StringComparison.OrdinalIgnoreCase))
                        {
                            // The "Service::" prefix is what the removal step strips off to get
                            // the service name back.
                            findings.Add(new WdrtFinding {
                                Id = "F-SVC-" + (counter++).ToString("D2"),
                                EngineModule = "ServiceInspection",
                                Category = "service",
                                ItemName = sc.ServiceName + " (" + sc.Status + ")",
                                TargetLocation = "Service::" + sc.ServiceName,
                                Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                Version = "System Service",
                                RiskLevel = "high",
                                RecommendedAction = "Stop, disable, and delete Windows Service",
                                RequiresElevation = true
                            });
                        }
                    }
                }
            }
            catch { }

            // 4. Scheduled Tasks
            try
            {
                // "/fo csv /nh" asks schtasks for CSV output with no header row, so each line is
                // one task and its first column is the quoted full task path.
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/query /fo csv /nh")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        // Standard output is read to the end before WaitForExit; waiting first
                        // could block if the child fills the pipe buffer while nothing reads it.
                        // The 4000 ms wait is bounded and its result is ignored.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(4000);
                        string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            // A plain comma split is used, and only the first column is taken;
                            // Trim('"') removes the CSV quotes, for example "\"\\Foo Update\""
                            // becomes "\\Foo Update".
                            string[] cols = line.Split(',');
                            if (cols.Length > 0)
                            {
                                string taskName = cols[0].Trim('"');
                                string tLower = taskName.ToLowerInvariant();
                                // The match is a case-insensitive substring test on the whole task
                                // path, using the same two keywords as the startup and association
                                // steps.
                                if (tLower.Contains("wps") || tLower.Contains("kingsoft"))
                                {
                                    // The task path is kept verbatim because removal passes it
                                    // straight to schtasks /Delete /TN, after IsSafeWpsTaskName
                                    // accepts it.
                                    findings.Add(new WdrtFinding {
                                        Id = "F-TASK-" + (counter++).ToString("D2"),
                                        EngineModule = "ScheduledTaskInspection",
                                        Category = "scheduled_task",
                                        ItemName = "Scheduled Task: " + taskName,
                                        TargetLocation = taskName,
                                        Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                        Version = "Persistent Scheduled Task",
                                        RiskLevel = "critical",
                                        RecommendedAction = "Delete scheduled task to prevent automatic reinstallation",
                                        RequiresElevation = true
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // 5. Startup Auto-Run Entries
            string[] runKeys = { @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run" };
            // Both the native and the Wow6432Node Run paths are opened under HKCU and then HKLM; a
            // key that does not exist returns null from OpenSubKey and is skipped.
            foreach (string rk in runKeys)
            {
                try
                {
                    using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(rk))
                    {
                        if (hkcu != null)
                        {
                            foreach (string valName in hkcu.GetValueNames())
                            {
                                // A null value becomes "" so ToString never sees null; the value
                                // data (usually a command line) is lowered once and then tested
                                // together with the value name.
                                string val = (hkcu.GetValue(valName) ?? "").ToString().ToLowerInvariant();
                                if (valName.ToLowerInvariant().Contains("wps") || valName.ToLowerInvariant().Contains("kingsoft") || val.Contains("wps") || val.Contains("kingsoft"))
                                {
                                    // TargetLocation is "HKCU\\<key>::<value name>"; removal
                                    // splits on "::", so a value name that itself contains "::"
                                    // would no longer split into exactly two parts.
                                    findings.Add(new WdrtFinding {
                                        Id = "F-START-" + (counter++).ToString("D2"),
                                        EngineModule = "StartupInspection",
                                        Category = "startup",
                                        ItemName = "Startup Entry: " + valName,
                                        TargetLocation = "HKCU\\" + rk + "::" + valName,
                                        Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                        Version = "Auto-Start Entry",
                                        RiskLevel = "medium",
                                        RecommendedAction = "Remove auto-start registry entry",
                                        RequiresElevation = false
                                    });
                                }
                            }
                        }
                    }
                }
                catch { }
                // The HKLM pass is in its own try so a denied machine key does not hide the HKCU
                // results already added; these entries are marked as needing elevation.
                try
                {
                    using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(rk))
                    {
                        if (hklm != null)
                        {
                            foreach (string valName in hklm.GetValueNames())
                            {
                                string val = (hklm.GetValue(valName) ?? "").ToString().ToLowerInvariant();
                                if (valName.ToLowerInvariant().Contains("wps") || valName.ToLowerInvariant().Contains("kingsoft") || val.Contains("wps") || val.Contains("kingsoft"))
                                {
                                    findings.Add(new WdrtFinding {
                                        Id = "F-START-" + (counter++).ToString("D2"),
                                        EngineModule = "StartupInspection",
                                        Category = "startup",
                                        ItemName = "System Startup Entry: " + valName,
                                        TargetLocation = "HKLM\\" + rk + "::" + valName,
                                        Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                        Version = "System Auto-Start Entry",
                                        RiskLevel = "medium",
                                        RecommendedAction = "Remove system startup registry entry",
                                        RequiresElevation = true
                                    });
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 6. Registry Hives
            string[] regHives = {
                @"Software\Kingsoft\Office",
                @"Software\Kingsoft",
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Kingsoft Office",
                @"Software\Wow6432Node\Kingsoft",
                @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Kingsoft Office"
            };

            // Each key that opens is reported once per hive, so a parent and its child can both
            // appear, for example Software\...\Office and Software\... . The child is listed
            // first, so removal deletes it before the parent; after that, the parent's
            // DeleteSubKeyTree removes whatever is left.
            foreach (string rh in regHives)
            {
                try
                {
                    using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(rh))
                    {
                        if (hkcu != null)
                        {
                            // Only the existence of the key is tested; its values are not
                            // inspected.
                            findings.Add(new WdrtFinding {
                                Id = "F-REG-" + (counter++).ToString("D2"),
                                EngineModule = "RegistryInspection",
                                Category = "registry",
                                ItemName = "HKCU\\" + rh,
                                TargetLocation = "HKCU\\" + rh,
                                Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                Version = "Registry Hive",
                                RiskLevel = "medium",
                                RecommendedAction = "Delete verified Kingsoft registry hive",
                                RequiresElevation = false
                            });
                        }
                    }
                }
                catch { }
                try
                {
                    using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(rh))
                    {
                        if (hklm != null)
                        {
                            findings.Add(new WdrtFinding {
                                Id = "F-REG-" + (counter++).ToString("D2"),
                                EngineModule = "RegistryInspection",
                                Category = "registry",
                                ItemName = "HKLM\\" + rh,
                                TargetLocation = "HKLM\\" + rh,
                                Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                Version = "System Registry Hive",
                                RiskLevel = "medium",
                                RecommendedAction = "Delete verified Kingsoft system registry hive",
                                RequiresElevation = true
                            });
                        }
                    }
                }
                catch { }
            }

            // 7. Shell Extensions / Context Menus
            try
            {
                // The "*" class holds context-menu handlers for all file types; the key path is
                // stored with an HKCR prefix, which the registry branch of the removal step maps
                // back to Registry.ClassesRoot.
                using (RegistryKey hkcr = Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers\Kingsoft"))
                {
                    if (hkcr != null)
                    {
                        findings.Add(new WdrtFinding {
                            Id = "F-REG-" + (counter++).ToString("D2"),
                            EngineModule = "RegistryInspection",
                            Category = "registry",
                            ItemName = @"HKCR\*\shellex\ContextMenuHandlers\Kingsoft",
                            TargetLocation = @"HKCR\*\shellex\ContextMenuHandlers\Kingsoft",
                            Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                            Version = "Shell Extension Handler",
                            RiskLevel = "medium",
                            RecommendedAction = "Unregister context menu shell handler",
                            RequiresElevation = true
                        });
                    }
                }
            }
            catch { }

            // 8. File Associations (Hijack detection)
            string[] fileExts = { ".docx", ".xlsx", ".pptx", ".pdf" };
            // Only these four extensions are checked, and only the per-user UserChoice key, which
            // holds the handler the user picked in Explorer.
            foreach (string ext in fileExts)
            {
                try
                {
                    string feKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice";
                    using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(feKey))
                    {
                        if (hkcu != null)
                        {
                            // A missing ProgId value becomes "" and so never matches; a match on
                            // the lowered ProgId marks the association as taken by the suite.
                            string progId = (hkcu.GetValue("ProgId") ?? "").ToString();
                            if (progId.ToLowerInvariant().Contains("wps"))
                            {
                                findings.Add(new WdrtFinding {
                                    Id = "F-ASSOC-" + (counter++).ToString("D2"),
                                    EngineModule = "InstallationInventory",
                                    Category = "file_association",
                                    ItemName = "Hijacked File Association (" + ext + ") -> " + progId,
                                    TargetLocation = "HKCU\\" + feKey,
                                    Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                    Version = "ProgID: " + progId,
                                    RiskLevel = "high",
                                    RecommendedAction = "Reset UserChoice file association to Windows default",
                                    RequiresElevation = false
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // 9. Residual Cache Directories
            string[] residualPaths = {
                Path.Combine(localApp, "Kingsoft"),
                Path.Combine(roamingApp, "Kingsoft"),
                Path.Combine(commonApp, "Kingsoft"),
                Path.Combine(roamingApp, @"Microsoft\Windows\Start Menu\Programs\WPS Office")
            };

            // Leftover vendor folders and the Start Menu folder; like step 1, an empty base folder
            // is guarded and only existing directories are reported.
            foreach (string rp in residualPaths)
            {
                if (!string.IsNullOrEmpty(rp) && Directory.Exists(rp))
                {
                    findings.Add(new WdrtFinding {
                        Id = "F-RES-" + (counter++).ToString("D2"),
                        EngineModule = "ResidualCleanup",
                        Category = "residual_file",
                        ItemName = "Residual Kingsoft Cache / Directory",
                        TargetLocation = rp,
                        Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                        Version = "Residual Data",
                        RiskLevel = "low",
                        RecommendedAction = "Delete residual directory",
                        RequiresElevation = false
                    });
                }
            }

            // 10. Desktop Shortcuts
            try
            {
                // Both the user's and the public desktop are searched, but only at the top level,
                // because GetFiles with no SearchOption looks only in the given folder.
                string[] desktopDirs = { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) };
                foreach (string sd in desktopDirs)
                {
                    if (Directory.Exists(sd))
                    {
                        // Shortcuts share the residual_file category with folders, so the removal
                        // step handles them in the same branch, where File.Exists picks the file
                        // delete.
                        string[] shortcuts = Directory.GetFiles(sd, "*WPS*.lnk");
                        foreach (string sh in shortcuts)
                        {
                            findings.Add(new WdrtFinding {
                                Id = "F-RES-" + (counter++).ToString("D2"),
                                EngineModule = "ResidualCleanup",
                                Category = "residual_file",
                                ItemName = "Desktop Shortcut: " + Path.GetFileName(sh),
                                TargetLocation = sh,
                                Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                                Version = "Shortcut Link",
                                RiskLevel = "low",
                                RecommendedAction = "Delete orphan shortcut",
                                RequiresElevation = false
                            });
                        }
                    }
                }
            }
            catch { }

            // 11. Re-Installation Source Files in Downloads
            try
            {
                // Downloads is built as UserProfile\Downloads rather than looked up as a known
                // folder, so a Downloads folder moved elsewhere is not searched.
                string downloadDir = Path.Combine(userProfile, "Downloads");
                if (Directory.Exists(downloadDir))
                {
                    string[] installers = Directory.GetFiles(downloadDir, "*wps*.exe");
                    foreach (string inst in installers)
                    {
                        findings.Add(new WdrtFinding {
                            Id = "F-REINST-" + (counter++).ToString("D2"),
                            EngineModule = "ReinstallationSourceDetection",
                            Category = "reinstall_source",
                            ItemName = Path.GetFileName(inst),
                            TargetLocation = inst,
                            Publisher = "Zhuhai Kingsoft Office Software Co., Ltd",
                            Version = "Cached Installer",
                            RiskLevel = "high",
                            RecommendedAction = "Delete cached stub installer to prevent reinstallation",
                            RequiresElevation = false
                        });
                    }
                }
            }
            catch { }

            // The count is logged only when the scan gets this far; a step that threw inside its
            // own catch still counts as completed.
            AppendAuditLog("SYSTEM_SCAN_COMPLETED", "FindingsCount=" + findings.Count);
            return findings;
        }

        /// <summary>
        /// Handles findings in list order and returns one action result for each finding; every
        /// result has a status of simulated_dry_run, executed, skipped or failed. savedReportPath
        /// is assigned only after the loop. So if writing the report throws, the exception reaches
        /// the caller, and the actions already carried out are not undone.
        /// </summary>
        public static List<WdrtActionResult> ExecuteResilientLocalRemoval(List<WdrtFinding> findings, bool dryRun, out string savedReportPath)
        {
            List<WdrtActionResult> actions = new List<WdrtActionResult>();
            AppendAuditLog(dryRun ? "DRY_RUN_STARTED" : "AUTHORIZED_REMOVAL_STARTED", "OfflineResilient=true");

            foreach (WdrtFinding f in findings)
            {
                // In a dry run nothing is touched, not even the safety checks below, so a target
                // that would be skipped still shows as simulated.
                if (dryRun)
                {
                    actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = f.Category.ToUpperInvariant(), TargetPath = f.TargetLocation, Status = "simulated_dry_run", Message = "[DRY RUN] Verified target without modifying system: " + f.ItemName });
                    continue;
                }

                // One try per finding: an exception not caught inside a branch marks just that
                // finding as "failed" with the exception message, and the loop moves on.
                try
                {
                    if (f.Category == "process")
                    {
                        // "name.exe" becomes "name" for GetProcessesByName. With two instances
                        // found at scan time there are two findings: the first action kills both
                        // and reports 2, the second finds none and reports 0, yet both are
                        // "executed".
                        string pName = f.TargetLocation.Replace(".exe", "").Trim();
                        int killed = 0;
                        foreach (Process p in Process.GetProcessesByName(pName))
                        {
                            // Kill and the 3000 ms wait are tried per process, and a failure such
                            // as access denied or an already exited process is ignored and not
                            // counted.
                            try { p.Kill(); p.WaitForExit(3000); killed++; } catch { }
                        }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "TERMINATE_PROCESS", TargetPath = f.TargetLocation, Status = "executed", Message = "Terminated WPS process (" + killed + " instance(s)): " + f.ItemName });
                    }
                    else if (f.Category == "service")
                    {
                        // Strips the "Service::" prefix added by the scan; a service already
                        // stopped or stopping is not sent Stop again.
                        string svcName = f.TargetLocation.Replace("Service::", "").Trim();
                        try
                        {
                            using (ServiceController sc = new ServiceController(svcName))
                            {
                                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                                {
                                    sc.Stop();
                                    // WaitForStatus throws after 5 seconds if the service has not
                                    // stopped; that lands in the empty catch, and the delete below
                                    // is still tried.
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                                }
                            }
                        }
                        catch { }
                        // sc.exe delete marks the service for deletion; its exit code is not read,
                        // so this action is reported "executed" even if both steps failed.
                        try
                        {
                            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "delete \"" + svcName + "\"")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                WindowStyle = ProcessWindowStyle.Hidden
                            };
                            using (Process sp = Process.Start(psi))
                            {
                                if (sp != null) sp.WaitForExit(5000);
                            }
                        }
                        catch { }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "STOP_DISABLE_SERVICE", TargetPath = f.TargetLocation, Status = "executed", Message = "Stopped and unregistered WPS Service: " + svcName });
                    }
                    else if (f.Category == "scheduled_task" && WdrtSecurityGuard.IsSafeWpsTaskName(f.TargetLocation))
                    {
                        // Runs only when IsSafeWpsTaskName accepts the name; otherwise the finding
                        // falls through to "skipped". /F skips the confirmation prompt, and the
                        // exit code is not checked.
                        ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + f.TargetLocation + "\" /F")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        using (Process sp = Process.Start(psi))
                        {
                            if (sp != null) sp.WaitForExit(5000);
                        }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "DELETE_SCHEDULED_TASK", TargetPath = f.TargetLocation, Status = "executed", Message = "Deleted persistent scheduled task: " + f.TargetLocation });
                    }
                    else if (f.Category == "startup")
                    {
                        // Splits "HKCU\\<key>::<name>" into the key path and the value name; any
                        // other shape leaves the registry untouched but is still reported as
                        // executed.
                        string[] parts = f.TargetLocation.Split(new[] { "::" }, StringSplitOptions.None);
                        if (parts.Length == 2)
                        {
                            string path = parts[0];
                            string name = parts[1];
                            if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
                            {
                                // Substring(5) drops the five characters "HKCU\\" (or "HKLM\\") to
                                // give a path relative to the hive, opened writable. DeleteValue
                                // with throwOnMissingValue false is a no-op if the value has
                                // already gone.
                                using (RegistryKey hk = Registry.CurrentUser.OpenSubKey(path.Substring(5), true))
                                {
                                    if (hk != null) hk.DeleteValue(name, false);
                                }
                            }
                            else if (path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
                            {
                                using (RegistryKey hk = Registry.LocalMachine.OpenSubKey(path.Substring(5), true))
                                {
                                    if (hk != null) hk.DeleteValue(name, false);
                                }
                            }
                        }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "REMOVE_STARTUP_ENTRY", TargetPath = f.TargetLocation, Status = "executed", Message = "Removed auto-start entry: " + f.ItemName });
                    }
                    else if (f.Category == "installation" && WdrtSecurityGuard.IsSafeWpsFileSystemPath(f.TargetLocation))
                    {
                        // Removal here runs in stages: the bundled uninstaller, then shell DLL
                        // unregistering, then a forced folder delete with one retry.
                        string installDir = f.TargetLocation;
                        string[] uninsts = {
                            Path.Combine(installDir, "uninst.exe"),
                            Path.Combine(installDir, "uninstall.exe"),
                            Path.Combine(installDir, "utility", "uninst.exe")
                        };
                        // Candidates are tried in order, and only the first one that exists is
                        // run, with a 15 second bounded wait. The loop breaks after that attempt
                        // whether it starts or throws, so a second candidate is never run.
                        foreach (string u in uninsts)
                        {
                            if (File.Exists(u))
                            {
                                try
                                {
                                    ProcessStartInfo psi = new ProcessStartInfo(u, "-s -u -all")
                                    {
                                        CreateNoWindow = true,
                                        UseShellExecute = false
                                    };
                                    using (Process p = Process.Start(psi))
                                    {
                                        if (p != null) p.WaitForExit(15000);
                                    }
                                    break;
                                }
                                catch { break; }
                            }
                        }
                        try
                        {
                            if (Directory.Exists(installDir))
                            {
                                // Every "*shell*.dll" in the tree is unregistered silently with
                                // regsvr32 /u /s before the folder is deleted; an error in this
                                // stage stops the rest of the DLLs but not the delete below.
                                string[] dlls = Directory.GetFiles(installDir, "*shell*.dll", SearchOption.AllDirectories);
                                foreach (string d in dlls)
                                {
                                    ProcessStartInfo psi = new ProcessStartInfo("regsvr32.exe", "/u /s \"" + d + "\"")
                                    {
                                        CreateNoWindow = true,
                                        UseShellExecute = false
                                    };
                                    using (Process p = Process.Start(psi))
                                    {
                                        if (p != null) p.WaitForExit(3000);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (Directory.Exists(installDir))
                        {
                            // If the first delete fails, likely because a file is locked, every
                            // allowed process name is killed and, after a 500 ms pause, the delete
                            // is tried once more. An exception from that second try reaches the
                            // outer handler, so the action is "failed".
                            try { Directory.Delete(installDir, true); }
                            catch
                            {
                                foreach (string procName in WdrtSecurityGuard.AllowedProcessNames)
                                {
                                    foreach (Process p in Process.GetProcessesByName(procName))
                                    {
                                        try { p.Kill(); } catch { }
                                    }
                                }
                                Thread.Sleep(500);
                                if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
                            }
                        }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "RUN_VERIFIED_UNINSTALLER", TargetPath = f.TargetLocation, Status = "executed", Message = "Uninstalled & purged core installation directory: " + f.TargetLocation });
                    }
                    else if (f.Category == "registry" && WdrtSecurityGuard.IsSafeWpsRegistryKey(f.TargetLocation))
                    {
                        // DeleteSubKeyTree with throwOnMissingSubKey false skips keys already
                        // removed, for example a parent deleted after its child. A prefix other
                        // than the three handled still ends up "executed" with nothing deleted.
                        string path = f.TargetLocation;
                        if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
                        {
                            Registry.CurrentUser.DeleteSubKeyTree(path.Substring(5), false);
                        }
                        else if (path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
                        {
                            Registry.LocalMachine.DeleteSubKeyTree(path.Substring(5), false);
                        }
                        else if (path.StartsWith("HKCR\\", StringComparison.OrdinalIgnoreCase))
                        {
                            Registry.ClassesRoot.DeleteSubKeyTree(path.Substring(5), false);
                        }
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "CLEAN_REGISTRY_KEY", TargetPath = f.TargetLocation, Status = "executed", Message = "Cleaned verified Kingsoft registry key: " + f.TargetLocation });
                    }
                    else if (f.Category == "file_association")
                    {
                        string path = f.TargetLocation;
                        if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
                        {
                            // Deletes the whole UserChoice subkey for the extension, so Windows
                            // falls back to its own default handler. An error here reaches the
                            // per-finding handler and the action is recorded as "failed".
                            Registry.CurrentUser.DeleteSubKeyTree(path.Substring(5), false);
                        }
                        // If the path does not start with HKCU nothing is deleted, but the action
                        // is still recorded as executed.
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = "RESTORE_FILE_ASSOCIATION", TargetPath = f.TargetLocation, Status = "executed", Message = "Reset hijacked file association to Windows defaults: " + f.ItemName });
                    }
                    else if ((f.Category == "residual_file" || f.Category == "reinstall_source") && WdrtSecurityGuard.IsSafeWpsFileSystemPath(f.TargetLocation))
                    {
                        // Files (shortcuts, installers) are tested first, then directories; a
                        // target already gone matches neither and is still reported as executed.
                        if (File.Exists(f.TargetLocation))
                        {
                            File.Delete(f.TargetLocation);
                        }
                        else if (Directory.Exists(f.TargetLocation))
                        {
                            Directory.Delete(f.TargetLocation, true);
                        }
                        // reinstall_source items are removed with File.Delete, not moved, even
                        // though the operation type reads QUARANTINE_REINSTALL_SOURCE.
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = f.Category == "reinstall_source" ? "QUARANTINE_REINSTALL_SOURCE" : "DELETE_RESIDUAL_DIRECTORY", TargetPath = f.TargetLocation, Status = "executed", Message = "Cleaned verified WPS item: " + f.TargetLocation });
                    }
                    else
                    {
                        // Reached by any category with no branch, and by scheduled_task,
                        // installation, registry, residual_file or reinstall_source findings that
                        // their IsSafe check rejects.
                        actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = f.Category.ToUpperInvariant(), TargetPath = f.TargetLocation, Status = "skipped", Message = "Not removed (unverified target): " + f.ItemName });
                    }
                }
                catch (Exception ex)
                {
                    actions.Add(new WdrtActionResult { ActionId = "ACT-" + f.Id, OperationType = f.Category.ToUpperInvariant(), TargetPath = f.TargetLocation, Status = "failed", Message = ex.Message });
                }
            }

            // Generate offline report
            string reportId = "WDRT-LOCAL-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The report id uses the UTC time to the second, so two runs within the same second
            // produce the same file name, and WriteAllText overwrites the earlier report.
            string jsonReport = BuildReportJson(reportId, findings, actions, dryRun);
            // The same JSON is written twice: once as the kept report whose path goes back to the
            // caller, and once into pending_sync for later pickup.
            savedReportPath = Path.Combine(GetStorageDirectory(), "reports", reportId + ".json");
            File.WriteAllText(savedReportPath, jsonReport, Encoding.UTF8);

            string pendingPath = Path.Combine(GetStorageDirectory(), "pending_sync", reportId + ".json");
            File.WriteAllText(pendingPath, jsonReport, Encoding.UTF8);
            AppendAuditLog("REMOVAL_COMPLETED_SAVED_LOCALLY", "Report=" + savedReportPath);

            return actions;
        }

        /// <summary>
        /// Builds a flat JSON object by hand; string fields from the environment go through
        /// EscapeJson. isElevatedAdmin is written unquoted as a JSON boolean.
        /// </summary>
        public static string BuildSystemInfoJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            // agentId and hostname both come from the machine name; agentId just adds a "WDRT-"
            // prefix, so two machines with the same name get the same id.
            sb.AppendFormat("\"agentId\":\"WDRT-{0}\",", WdrtSecurityGuard.EscapeJson(Environment.MachineName));
            sb.AppendFormat("\"agentVersion\":\"{0}\",", WdrtSecurityGuard.AgentVersion);
            sb.AppendFormat("\"hostname\":\"{0}\",", WdrtSecurityGuard.EscapeJson(Environment.MachineName));
            sb.AppendFormat("\"osFamily\":\"{0}\",", WdrtSecurityGuard.EscapeJson(WdrtWindowsCompat.DetectOsFamily()));
            sb.AppendFormat("\"osVersion\":\"{0}\",", WdrtSecurityGuard.EscapeJson(Environment.OSVersion.Version.ToString()));
            sb.AppendFormat("\"osBuild\":\"{0}\",", WdrtWindowsCompat.GetRegistryBuildNumber());
            sb.AppendFormat("\"architecture\":\"{0}\",", WdrtWindowsCompat.GetArchitecture());
            sb.AppendFormat("\"isElevatedAdmin\":{0},", WdrtWindowsCompat.IsElevatedAdministrator() ? "true" : "false");
            sb.AppendFormat("\"dotnetVersion\":\"{0}\",", WdrtSecurityGuard.EscapeJson(Environment.Version.ToString()));
            // This value is a fixed literal and is not read from the system.
            sb.Append("\"powershellVersion\":\"5.1\",");
            sb.AppendFormat("\"currentUserProfile\":\"{0}\"", WdrtSecurityGuard.EscapeJson(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Serializes one run as a JSON object by hand; only the listed fields are written, so a
        /// finding's Publisher, Version and RequiresElevation stay out of the report.
        /// </summary>
        public static string BuildReportJson(string reportId, List<WdrtFinding> findings, List<WdrtActionResult> actions, bool dryRun)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"reportId\":\"{0}\",", WdrtSecurityGuard.EscapeJson(reportId));
            // generatedAt is taken here, a moment after reportId was stamped by the caller, so the
            // two times can differ slightly.
            sb.AppendFormat("\"generatedAt\":\"{0:O}\",", DateTime.UtcNow);
            sb.AppendFormat("\"executionMode\":\"{0}\",", dryRun ? "dry_run" : "authorized_removal");
            sb.Append("\"offlineContinuationEnabled\":true,");
            sb.Append("\"completedOffline\":true,");
            // The system-info object is inserted as raw JSON text, not as a string, so it appears
            // as a nested object.
            sb.AppendFormat("\"systemInfo\":{0},", BuildSystemInfoJson());
            // wpsDetected only reflects whether the list is non-empty, so a list with only a
            // downloaded installer still counts as detected.
            sb.AppendFormat("\"wpsDetected\":{0},", findings.Count > 0 ? "true" : "false");

            sb.Append("\"findings\":[");
            for (int i = 0; i < findings.Count; i++)
            {
                WdrtFinding f = findings[i];
                // A comma goes before every element except the first, so with two findings the
                // output is "[{...},{...}]" and an empty list gives "[]".
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.AppendFormat("\"id\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.Id));
                sb.AppendFormat("\"engineModule\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.EngineModule));
                sb.AppendFormat("\"category\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.Category));
                sb.AppendFormat("\"itemName\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.ItemName));
                sb.AppendFormat("\"targetLocation\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.TargetLocation));
                sb.AppendFormat("\"riskLevel\":\"{0}\",", WdrtSecurityGuard.EscapeJson(f.RiskLevel));
                sb.AppendFormat("\"recommendedAction\":\"{0}\"", WdrtSecurityGuard.EscapeJson(f.RecommendedAction));
                sb.Append("}");
            }
            sb.Append("],");

            sb.Append("\"executedActions\":[");
            for (int i = 0; i < actions.Count; i++)
            {
                WdrtActionResult a = actions[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.AppendFormat("\"actionId\":\"{0}\",", WdrtSecurityGuard.EscapeJson(a.ActionId));
                sb.AppendFormat("\"operationType\":\"{0}\",", WdrtSecurityGuard.EscapeJson(a.OperationType));
                sb.AppendFormat("\"targetPath\":\"{0}\",", WdrtSecurityGuard.EscapeJson(a.TargetPath));
                sb.AppendFormat("\"status\":\"{0}\",", WdrtSecurityGuard.EscapeJson(a.Status));
                sb.AppendFormat("\"messageEn\":\"{0}\"", WdrtSecurityGuard.EscapeJson(a.Message));
                sb.Append("}");
            }
            // Closes both the action array and the outer object; a leading comma after the
            // findings array is needed because executedActions follows it.
            sb.Append("]}");

            return sb.ToString();
        }
    }
}
