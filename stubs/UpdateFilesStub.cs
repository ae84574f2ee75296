// Stand-in for the update server (manifest and packages, HTTPS in production): serves the files of the folder given with --updates DIR under /updates/{file}.
using Microsoft.Extensions.FileProviders;

namespace Stubs;

public static class UpdateFilesStub
{
    public static void Map(WebApplication app)
    {
        var folder = app.Configuration["updates"];
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            RequestPath = "/updates"
        });
    }
}
