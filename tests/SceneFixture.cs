/*
 * Base class for the scene tests: each test gets its own temp folder and a freshly reset engine
 * whose persistent data lives in that folder, plus helpers to build the scene, send input lines,
 * step frames and serve HTTP on loopback.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every test runs the scene that the example builds, on one engine reset between tests.
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// A new GUID folder per test instance, so tests do not share files.
    /// </summary>
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scan-tests", Guid.NewGuid().ToString("N"))).FullName;

    protected SceneTest()
    {
        EngineHost.Reset();
        EngineHost.PersistentDataPath = Path.Combine(Dir, "data");
    }

    protected void Build(params string[] args)
    {
        SceneBuilder.Build(args);
        // One step after building lets the scene's first frame run before the test inspects it.
        EngineHost.Step();
    }

    protected static T Find<T>(string objectName) => GameObject.Find(objectName).GetComponent<T>();

    protected static string Run(string inputLine)
    {
        // Executes one input line and steps a frame so its effects are visible; the returned text
        // is what the command displayed, as tests read from show.
        string shown = PlayerInput.Execute(inputLine);
        EngineHost.Step();
        return shown;
    }

    protected static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back and released for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A server on 127.0.0.1 at a free port; each request is answered on its own task.
    protected static HttpListener Serve(Action<HttpListenerContext> answer, out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener stops, which ends the accept loop.
                try { c = await server.GetContextAsync(); } catch { return; }
                // Exceptions from answer are caught, so a failing request does not stop the
                // server.
                _ = Task.Run(() => { try { answer(c); } catch (Exception) { } });
            }
        });
        return server;
    }

    protected static bool Until(Func<bool> done, float seconds = 20f) => EngineHost.RunUntil(done, seconds);

    public void Dispose()
    {
        EngineHost.Reset();
        // An IOException while deleting the folder is ignored and does not fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
