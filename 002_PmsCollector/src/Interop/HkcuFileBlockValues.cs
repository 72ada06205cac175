using Microsoft.Win32;

namespace PmsCollector.Interop;

/// <summary>
/// Per-user registry implementation of <see cref="PmsCollector.Core.Office.IFileBlockValues"/>
/// for Excel's file-block settings; writing under HKCU needs no elevation.
/// </summary>
public sealed class HkcuFileBlockValues : PmsCollector.Core.Office.IFileBlockValues
{
    private readonly string _userKey;
    private readonly string _policyKey;

    public HkcuFileBlockValues(string officeVersion)
    {
        _userKey = $@"Software\Microsoft\Office\{officeVersion}\Excel\Security\FileBlock";
        _policyKey = $@"Software\Policies\Microsoft\Office\{officeVersion}\Excel\Security\FileBlock";
    }

    public int? Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_userKey, writable: false);
        // Only DWORD values come back as int; a value that is missing or of another type reads as
        // null.
        return key?.GetValue(name) is int v ? v : null;
    }

    public void Set(string name, int value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_userKey, writable: true)
            ?? throw new InvalidOperationException($@"cannot create HKCU\{_userKey}");
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_userKey, writable: true);
        if (key is null) return;
        // A missing key or value is not an error; either way the value is gone afterwards.
        key.DeleteValue(name, throwOnMissingValue: false);
    }

    public bool IsPolicyManaged(string name)
    {
        // A value under the policy key, per-user or machine-wide, means the setting is
        // managed by policy.
        using (var userPolicy = Registry.CurrentUser.OpenSubKey(_policyKey))
        {
            if (userPolicy?.GetValue(name) is not null) return true;
        }

        using var machinePolicy = Registry.LocalMachine.OpenSubKey(_policyKey);
        // Only the existence of the value is checked, not its contents; the machine policy key is
        // consulted only when the per-user policy has no value.
        return machinePolicy?.GetValue(name) is not null;
    }
}
