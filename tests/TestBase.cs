using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LiteDB;
using log4net;
using log4net.Appender;
using log4net.Config;
using Microsoft.Win32;
using VPNCommon;
using VPNUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts with no tunnel keys in the registry, in a working folder of its own (where the code's fixed
/// Windows paths land), with the stand-ins on PATH and the log kept in memory.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected const string OldTunnelKey = @"SOFTWARE\EvteTo, Inc.\EvteTo Tunnel";
    protected static readonly string StandIns = AppDomain.CurrentDomain.BaseDirectory;
    protected static readonly MemoryAppender Log = new MemoryAppender();
    protected readonly string WorkDir = Path.Combine(Path.GetTempPath(), "vpnutils-" + Guid.NewGuid().ToString("N"));
    private readonly string startDir = Environment.CurrentDirectory;

    static TestBase()
    {
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(Utilities).Assembly), Log);
        Environment.SetEnvironmentVariable("PATH", StandIns + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected TestBase()
    {
        DeleteTunnelKeys();
        Directory.CreateDirectory(WorkDir);
        Environment.CurrentDirectory = WorkDir;
        Log.Clear();
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = startDir;
        Directory.Delete(WorkDir, true);
        DeleteTunnelKeys();
    }

    private static void DeleteTunnelKeys()
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Workspace ONE Tunnel", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EvteTo, Inc.", false);
    }

    protected static string Logged
    {
        get { return string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage + e.ExceptionObject)); }
    }

    protected static void SetValue(string path, string name, object value)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
        {
            key.SetValue(name, value);
        }
    }

    protected static object GetValue(string path, string name)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
        {
            return key?.GetValue(name);
        }
    }

    protected static void SetDeviceValue(string name, object value)
    {
        SetValue(Util.DeviceProfileRegistryPath, name, value);
    }

    /// <summary>
    /// Turns the LiteDB store on, in the working folder, and adds the rows to the named collection.
    /// </summary>
    protected void Store<T>(string collection, params T[] rows)
    {
        SetDeviceValue("UseLiteDb", 1);
        SetDeviceValue("LiteDbPath", Path.Combine(WorkDir, "tunnel.db"));
        using (var db = new LiteDatabase(Path.Combine(WorkDir, "tunnel.db")))
        {
            db.GetCollection<T>(collection).Insert(rows);
        }
    }

    /// <summary>
    /// Puts a script of src/Scripts where the code reads it, as the installer would.
    /// </summary>
    protected static void PlaceScript(string name)
    {
        File.Copy(Path.Combine(StandIns, "Scripts", name), @"C:\Program Files\Renvivan\Workspace ONE Tunnel\Scripts\" + name);
    }

    /// <summary>
    /// A self-signed certificate, added to the store; the caller removes it.
    /// </summary>
    protected static X509Certificate2 AddCertificate(StoreName storeName, StoreLocation location, string subject, DateTime notAfter)
    {
        RSA key = RSA.Create();
        var builder = new Mono.Security.X509.X509CertificateBuilder(3)
        {
            SerialNumber = Guid.NewGuid().ToByteArray().Take(8).ToArray(),
            IssuerName = subject,
            SubjectName = subject,
            NotBefore = notAfter.AddYears(-1),
            NotAfter = notAfter,
            SubjectPublicKey = key,
            Hash = "SHA256",
        };
        var certificate = new X509Certificate2(builder.Sign(key));
        ChangeStore(storeName, location, store => store.Add(certificate));
        return certificate;
    }

    protected static void ChangeStore(StoreName storeName, StoreLocation location, Action<X509Store> change)
    {
        var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadWrite);
        change(store);
        store.Close();
    }
}
