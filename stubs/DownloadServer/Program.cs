// Stand-in for the vendor's download server: it only serves the files in wwwroot
// (licenses.json, version.txt, UserGuide.pdf) as static files.
// Start it with: dotnet run --project stubs/DownloadServer --urls http://localhost:5080
using Microsoft.AspNetCore.Builder;

WebApplication app = WebApplication.CreateBuilder(args).Build();
app.UseStaticFiles();
app.Run();
