/*
 * Stores and checks per-tax-year license passcodes that are tied to a 12-character machine ID.
 * Register verifies a code against the machine ID and the chosen year, then saves it trimmed and
 * upper-cased to a TY{year}.license file under local application data. Current reads that file
 * back and verifies it again to report registered or demo status.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TORVIRIA;

public static class License
{
    /// <summary>
    /// Lazy runs the registry lookup and hashing only once, on the first MachineId call.
    /// </summary>
    private static readonly Lazy<string> Machine = new(CreateMachineId);
    public static string MachineId() => Machine.Value;

    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LANRERIA Incorporated","1099HC","licenses");
    private static string LicensePath(int taxYear) => Path.Combine(DirectoryPath, $"TY{taxYear}.license");

    public static string Current(int taxYear,out bool valid)
    {
        valid=false;
        // Years outside 2017–2099 skip the file check, so valid stays false.
        if(taxYear<2017||taxYear>2099)return "Demo Mode — no expiration (invalid tax year selected)";
        // Any read or verify exception is swallowed, which leaves the result at demo status.
        try
        {
            var path=LicensePath(taxYear);
            if(File.Exists(path))
            {
                var (ok,year,_)=HcEr34Passcode.Verify(File.ReadAllText(path,Encoding.UTF8),MachineId());
                // A passcode that is valid but for another year still reports demo.
                valid=ok&&year==taxYear;
            }
        } catch { }
        return valid? $"Registered — 1099-HC tax year {taxYear}" : $"Demo Mode — no expiration — tax year {taxYear}";
    }
    public static bool Register(string code,int taxYear,out string message)
    {
        var (ok,year,reason)=HcEr34Passcode.Verify(code,MachineId());
        if(!ok){message=reason;return false;}
        if(year!=taxYear){message=$"This passcode is for tax year {year}. Select that tax year in the project or obtain a tax year {taxYear} 1099-HC code.";return false;}
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(LicensePath(taxYear),code.Trim().ToUpperInvariant(),Encoding.UTF8);
            message=$"1099-HC registered for tax year {taxYear}.";
            return true;
        }
        catch(Exception ex){message="Windows could not save the license: "+ex.Message;return false;}
    }
    private static string CreateMachineId()
    {
        string? guid=null;
        try{using var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography",false);guid=k?.GetValue("MachineGuid")?.ToString();}catch{}
        // When the machine GUID is unreadable or blank, a random GUID is created and kept under
        // the current user, so later runs reuse it.
        if(string.IsNullOrWhiteSpace(guid))
        {
            using var k=Registry.CurrentUser.CreateSubKey(@"Software\LANRERIA Incorporated\1099HC",true)??throw new InvalidOperationException("Unable to create the 1099-HC machine identifier.");
            guid=k.GetValue("Machine Identity") as string;
            if(string.IsNullOrWhiteSpace(guid)){guid=Guid.NewGuid().ToString("N");k.SetValue("Machine Identity",guid,RegistryValueKind.String);}
        }
        // SHA-256 yields 32 bytes, which become 64 hex characters, and only the first 12 are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TORVIRIA|"+guid.Trim().ToUpperInvariant()))).Substring(0,12);
    }
}
