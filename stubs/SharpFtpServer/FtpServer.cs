// Stand-in for SharpFtpServer, the outside FTP server library of the update FTP server, which no
// registry serves. It hands the work to FubarDev.FtpServer: anonymous login, its root the update
// folder beside the program.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace SharpFtpServer
{
    public class FtpServer
    {
        private ServiceProvider theServiceProvider;

        public FtpServer(IPAddress inAddress, Int32 inPort)
        {
            ServiceCollection theServices = new ServiceCollection();
            theServices.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = Path.Combine(Application.StartupPath, "Update\\RENLETIA\\"));
            theServices.Configure<FtpServerOptions>(opt =>
            {
                opt.ServerAddress = inAddress.ToString();
                opt.Port = inPort;
            });
            theServices.AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication());
            theServices.AddSingleton<IAnonymousPasswordValidator, NoValidation>();
            theServiceProvider = theServices.BuildServiceProvider();
        }

        public void Start()
        {
            theServiceProvider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();
        }

        public void Stop()
        {
            theServiceProvider.GetRequiredService<IFtpServerHost>().StopAsync(CancellationToken.None).Wait();
            theServiceProvider.Dispose();
        }
    }
}
