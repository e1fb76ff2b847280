#!/bin/sh
# Seeds the throwaway profile in $HOME (see README) with one leftover of each kind the scan
# looks for, and one unrelated item of each kind that must survive a removal. The running
# process is left to the caller: start "$HOME/wps" 600 &
set -e
local_app="$XDG_DATA_HOME" roaming_app="$XDG_CONFIG_HOME"
install="$local_app/Kingsoft/WPS Office"
mkdir -p "$install" "$roaming_app/Kingsoft" "$roaming_app/Microsoft/Windows/Start Menu/Programs/WPS Office" \
  "$HOME/Desktop" "$HOME/Downloads" "$HOME/.winstub"
printf '#!/bin/sh\necho "$@" >> "$HOME/.winstub/uninst.log"\n' > "$install/uninst.exe"
chmod +x "$install/uninst.exe"
touch "$install/kwpsshellext.dll" "$HOME/Desktop/WPS Office.lnk" "$HOME/Downloads/wps_setup.exe" \
  "$HOME/Downloads/other_setup.exe"
printf 'wpscloudsvr Running\nSpooler Running\n' > "$HOME/.winstub/services"
printf '%s\n' '\WPS Office Update Task' '\Microsoft\Windows\Defrag\ScheduledDefrag' > "$HOME/.winstub/tasks"
cp /bin/sleep "$HOME/wps"
csharp /dev/stdin <<'CS'
using Microsoft.Win32;
string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
using (var k = Registry.CurrentUser.CreateSubKey(run)) { k.SetValue("WPS Cloud", @"C:\wps\wpscloud.exe"); k.SetValue("OneDrive", @"C:\onedrive.exe /background"); }
using (var k = Registry.LocalMachine.CreateSubKey(run)) k.SetValue("KingsoftUpdate", @"C:\ksolaunch.exe");
using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Kingsoft")) k.SetValue("Version", "12.2");
using (var k = Registry.LocalMachine.CreateSubKey(@"Software\Kingsoft")) k.SetValue("Version", "12.2");
Registry.ClassesRoot.CreateSubKey(@"*\shellex\ContextMenuHandlers\Kingsoft").Close();
using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.docx\UserChoice")) k.SetValue("ProgId", "KWPS.Document.12");
CS
