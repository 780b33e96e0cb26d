// Stands in for the legalreports server (www.legalreports.example). Run:
//   dotnet run --project stubs/LegalReportsServer -- --urls http://127.0.0.1:5080
namespace LegalReportsServer;

internal static class Program
{
    static void Main(string[] args) => StandInServer.Build(args, quiet: false).Run();
}
