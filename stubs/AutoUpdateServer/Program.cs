// Stand-in for the update web service that AutoUpdate.Update calls: only CheckVersion and
// DownLoadStream, served over SOAP from a releases folder laid out as DIR/NAME/VERSION/...
// Start: dotnet run --project stubs/AutoUpdateServer -- --urls http://localhost:5070 --releases DIR
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Linq;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
builder.Services.AddSingleton(new AutoUpdateService(builder.Configuration["releases"] ?? "releases"));
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<AutoUpdateService>("/sidebar/webservice/autoupdate.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run();

[ServiceContract(Namespace = AutoUpdateService.Namespace)]
public class AutoUpdateService(string releases)
{
    public const string Namespace = "http://server.cyvotra.example/";

    // The newest VERSION folder of NAME, or null when NAME has none.
    string? Newest(string name)
    {
        string dir = Path.Combine(releases, name);
        return Directory.Exists(dir)
            ? Directory.GetDirectories(dir).Where(d => Version.TryParse(Path.GetFileName(d), out _)).MaxBy(d => Version.Parse(Path.GetFileName(d)))
            : null;
    }

    [OperationContract(Action = Namespace + "CheckVersion")]
    public string CheckVersion(string name, string version)
    {
        string? dir = Newest(name);
        if (dir == null || Version.Parse(Path.GetFileName(dir)) <= Version.Parse(version))
        {
            return "<update count=\"0\" />";
        }
        string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        var update = new XElement("update", new XAttribute("count", files.Length),
            files.Select(f =>
            {
                string sub = Path.GetRelativePath(dir, Path.GetDirectoryName(f)!);
                return new XElement("file", new XAttribute("name", Path.GetFileName(f)), new XAttribute("isupdated", "false"),
                    new XElement("path", sub == "." ? name : name + "\\" + sub.Replace('/', '\\')),
                    new XElement("length", new FileInfo(f).Length),
                    new XElement("current", 0),
                    new XElement("md5", Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(f)))),
                    new XElement("running", "false"));
            }));
        return update.ToString(SaveOptions.DisableFormatting);
    }

    // A block of length bytes from start, zero-padded, followed by the 16-byte MD5 of those length bytes.
    [OperationContract(Action = Namespace + "DownLoadStream")]
    public byte[]? DownLoadStream(string path, string filename, int start, int length)
    {
        string[] parts = path.Split('\\');
        string file = Path.Combine([Newest(parts[0])!, .. parts.Skip(1), filename]);
        using var stream = File.OpenRead(file);
        if (start >= stream.Length)
        {
            return null;
        }
        var block = new byte[length + 16];
        stream.Position = start;
        stream.ReadAtLeast(block.AsSpan(0, length), length, throwOnEndOfStream: false);
        MD5.HashData(block.AsSpan(0, length)).CopyTo(block, length);
        return block;
    }
}
