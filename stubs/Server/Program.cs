// Stand-in servers for GaldaLor (not the real services, which cannot be reached here): a KamuSM-style
// RFC 3161 timestamp server, a small CA with its OCSP responder and CRL, the CRM gateway and the
// signing server of imza:// Callback links. Start: dotnet run --project stubs/Server --
//   --urls http://127.0.0.1:5080 --Tsa:CustomerNo 12345 --Tsa:Password parola [--Crm:Name "Örnek CRM"]
namespace GaldaLor.StubServer;

public static class StubServer
{
    /// <summary>Builds the program; the first of --urls is the base of the URLs its certificates carry.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var baseUrl = (app.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/');

        var ca = new StubCa(baseUrl);
        ca.Map(app);
        new KamuSmTsa(ca, app.Configuration["Tsa:CustomerNo"] ?? "", app.Configuration["Tsa:Password"] ?? "").Map(app);
        new CrmGateway(app.Configuration["Crm:Name"] ?? "Örnek CRM").Map(app);
        new SigningServer().Map(app);
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
