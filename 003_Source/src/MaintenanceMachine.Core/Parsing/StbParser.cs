using System.Text;
using MaintenanceMachine.Core.Config;

namespace MaintenanceMachine.Core.Parsing;

public partial class LogParser
{
    public record StbInitData(
        int AdvancedVersion,
        string[] Lines,
        string BuildDate,
        List<string[]> LayoutRepair,
        List<string[]> LayoutFn,
        List<string[]> Services,
        List<string[]> Explorer,
        List<string[]> Tweaks,
        List<string[]> Debloat,
        List<string[]> Setup,
        List<string[]> ThirdParty,
        List<string[]>? Components,
        StbSysInfo SysInfo);

    public record StbSysInfo(
        bool WowEnabled,
        string MaxMemo,
        string MaxUser,
        string Hostname,
        string WinName,
        string WinVer,
        string OsVer,
        string ProductName,
        string TerminalName,
        int Open,
        int Keys,
        int Images,
        string Package);

    public record StbSettings(
        string Header,
        string Rc,
        string Rd,
        string Ip,
        string Dm,
        string Fl,
        string Wm,
        string Cj,
        string Jc,
        byte[] PkgList,
        byte[] MaintenanceMachine);

    public static StbInitData ReadStbInit(string strANSI)
    {
        var packageManager = strANSI != null ? "ANSI_STRING" : "WINGET_OBJ";

        var state = ReadLogInit();

        var stb = new StbInitData(
            int.TryParse(state.Lines[0][..1], out var advanced) ? advanced : 1,
            [..state.Lines],
            state.Lines.Length < 2 || state.Lines[1].Length < 10
                ? ""
                : state.Lines[1][..10],
            [["RestoreHealth"], ["dism"]],
            [
                ["SystemScan"], ["sfc"], ["SCAN"],
                ["WU"], ["AU"], ["MU"], ["AR"],
                ["WSB_reset"], ["CHKDSK"],
                ["NET_reset"], ["NET_reset_tcp"], ["ForceReboot"], ["emptyBucket"]
            ],
            [
                ["WuService"],
                ["UsoSvc"],
                ["WaaSMedicSvc"],
                ["DoSvc"],
                ["BITS"],
                ["msiserver"],
                ["APPIDSVC"],
                ["wuauserv"],
                ["TrustedInstaller"]
            ],
            [
                ["explorerKillProcess"],
                ["explorerSearch"],
                ["shortKey"],
                ["noVisibility"],
                ["shortArrow"],
                ["display4bpp"],
                ["ixon"]
            ],
            [
                ["NET_optimize"],
                ["DISK_optimize"],
                ["RAM_optimize"],
                ["power_optimize"],
                ["UAC_silent"]
            ],
            [
                state.CurrentUsers.Count == 1
                    ? ["DEBLOAT_admin"]
                    : ["RESTORE_revertApp"],
                ["OFFICE_2021"],
                ["OFFICE_365"]
            ],
            [
                ["SystemSetup"],
                ["user_account"],
                ["computer_account"],
                ["control_system"],
                ["control_shutdown"],
                ["BG_default"],
                ["title_default"],
                ["ACL_permission"],
                ["DNS_recover"],
                ["pwd_generate"],
                ["reg_fileAssociation"],
                ["reg_repair"],
                ["ip_recover"]
            ],
            [
                ["APP_uninstall"],
                ["LTSC"],
                ["RAM"],
                ["ntserver"],
                [packageManager],
                ["PackageManagement"],
                ["APP_installExt"],
                ["converter"],
                ["image2icon"],
                ["toc"],
                ["PE"]
            ],
            (from component in Component.GetAvailableComponents() where component.Exists() select new[] { component.Category, component.DisplayName }).ToList(),
            GetSysInfo());

        return stb;
    }

    public static StbSettings ReadSettings()
    {
        var app = SettingsManager.Instance.GetMaintenanceMachineRoot();

        var files = new[] { "RC", "RD", "IP", "DM", "FL", "WM", "CJ", "JC" };

        var data = files
            .Select(f => ReadTib(f, f[^1] == 67 ? "on" : "off"))
            .ToArray();

        var result = new StbSettings(
            data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7], data[8],
            File.ReadAllBytes($"{app}\\MaintenanceMachine\\packageMon.xml"),
            File.ReadAllBytes($"{app}\\MaintenanceMachine\\pkgList.txt"));

        if (!Encoding.UTF8.GetString(result.MaintenanceMachine[..3]).Equals("rtf"))
            result = result with { MaintenanceMachine = File.ReadAllBytes($"{app}\\logFile.rtf") };

        return result;
    }

    private static string ComputerName()
    {
        Span<char> buffer = stackalloc char[256];
        var size = 256;
        var ok = GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname,
            buffer,
            ref size) != 0;

        return ok ? buffer[..size].ToString() : Environment.MachineName;
    }

    private static string SysRegistry(string strKey, string strDefault)
    {
        return !PowerShellRunner.RunCommandCls(strKey, "\n", out var result) ? strDefault : result!;
    }

    private static int BoolConvert(bool value)
    {
        return value ? 1 : 0;
    }

    private static StbSysInfo GetSysInfo()
    {
        const string regUac =
            "$(Get-ItemPropertyValue -LiteralPath \"HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" " +
            "-ErrorAction SilentlyContinue -Name 'EnableLUA')";

        const string regUacTwo =
            "$(Get-ItemPropertyValue \"HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\\SupportUWPStartMenu\" " +
            "-ErrorAction SilentlyContinue)";

        const string regMaxUse =
            "$(Get-ItemPropertyValue -LiteralPath \"HKLM:\\SOFTWARE\\Policies\\Microsoft\\EdgeWebView\" " +
            "-ErrorAction SilentlyContinue -Name 'UserDataFolder')";

        const string regMaxMemo =
            "$(Get-ItemPropertyValue -LiteralPath \"HKLM:\\SOFTWARE\\Policies\\Microsoft\\EdgeWebView\" " +
            "-ErrorAction SilentlyContinue -Name 'MaxMemoUsage')";

        var majorFull =
            $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}";

        var info = new StbSysInfo(
            IsWow64(),
            SysRegistry(regMaxMemo, "Not Defined"),
            SysRegistry(regMaxUse, "Not Defined"),
            ComputerName(),
            Environment.UserName,
            Environment.OSVersion.Version.Revision == 0 ? majorFull : $"{majorFull}.{Environment.OSVersion.Version.Revision}",
            SysRegistry(
                $"{"$(Get-ItemPropertyValue -LiteralPath \"HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\" -Name 'CurrentBuild' -ErrorAction SilentlyContinue)"}.$(Get-ItemPropertyValue -LiteralPath \"HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\" -Name 'UBR' -ErrorAction SilentlyContinue)",
                Environment.OSVersion.VersionString),
            SysRegistry("$([System.Environment]::OSVersion.VersionString)", "Not Defined"),
            $"{(SysRegistry(regUac, "Not Defined") is "0" ? "First" : "Second")} Generation of UAC",
            BoolConvert(SysRegistry(regUacTwo, "Not Defined") == "1" && Environment.OSVersion.Version.Build < 22000),
            Mmc.RuleCount,
            Mmc.ImageCount,
            SettingsManager.Instance.GetInstalledPackages());

        return info;
    }
}
