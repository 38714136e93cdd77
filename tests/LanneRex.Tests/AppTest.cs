using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using LanneRex.Phone;
using PortalServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanneRex.Tests
{
    [CollectionDefinition(Name)]
    public class AppCollection
    {
        public const string Name = "App";
    }

    /// <summary>
    /// Each test gets a fresh PortalServer (seed data) on this process's loopback port and a
    /// freshly installed app started by the phone stand-in, driven as a person drives it.
    /// </summary>
    [Collection(AppCollection.Name)]
    public abstract class AppTest : IDisposable
    {
        public const string Email = "mario.rossi@example.com";
        public const string Password = "Password1!";

        static readonly string Url = PortaLibera();

        static string PortaLibera()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = $"http://127.0.0.1:{port}";
            // Read once by Services and ClicPayServices, so the port is the same for every test.
            Environment.SetEnvironmentVariable("LANNEREX_WS_URL", url + "/portal/");
            Environment.SetEnvironmentVariable("LANNEREX_PAY_URL", url);
            Environment.SetEnvironmentVariable("LANNEREX_PHONE_DATA", Path.Combine(Path.GetTempPath(), "lannerex-tests-" + port));
            return url;
        }

        protected WebApplication Server { get; }
        protected Store Store => Server.Services.GetRequiredService<Store>();
        protected Phone.Phone Phone { get; private set; }

        protected AppTest()
        {
            Server = PortalServerHost.Create(new[] { "--urls", Url });
            Server.StartAsync().GetAwaiter().GetResult();
            Phone = LanneRex.Phone.Phone.Start(clearData: true);
        }

        public void Dispose()
        {
            Phone.Stop();
            Server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)Server).Dispose();
        }

        /// <summary>Starts the app again on the same phone, keeping its saved data.</summary>
        protected void Riavvia() => Phone = LanneRex.Phone.Phone.Start();

        protected void Vedi(string testo) =>
            Assert.True(Phone.WaitFor(testo), $"the screen did not show \"{testo}\":\n{Phone.Screen}");

        protected void Tocca(string testo) => Phone.Do($"tap {Phone.Find(testo)}");

        protected void Scrivi(string campo, string testo) => Phone.Do($"type {Phone.Find(campo)} {testo}");

        protected void Scegli(string voce) => Phone.Do($"select {Phone.Find(voce)}");

        /// <summary>Waits for the alert, checks its message and answers OK.</summary>
        protected void Avviso(string messaggio)
        {
            Assert.True(SpinWait.SpinUntil(() => Phone.Alert != null, TimeSpan.FromSeconds(20)), $"no alert:\n{Phone.Screen}");
            Assert.Contains(messaggio, Phone.Alert.Title + " " + Phone.Alert.Message);
            Phone.Do("ok");
        }

        /// <summary>Logs in with the seed account and waits for the dashboard.</summary>
        protected void Accedi()
        {
            Vedi("ACCEDI");
            Scrivi("Email", Email);
            Scrivi("Password", Password);
            Tocca("ACCEDI");
            Vedi("Ultima bolletta");
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
        }
    }
}
