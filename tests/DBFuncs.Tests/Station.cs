/*
 * Runs the built DBFuncs program as a child process in a throwaway folder tree, optionally against
 * a stub server process. Station creates a temporary Root with a sim subfolder, each with the same
 * Data and Temp layout and a copy of checkWS.xsl from the build output. Tests write request XML
 * into sim, run DBFuncs there with http_proxy set to Station.Proxy, then read files or SQLite
 * rows. Server starts the Servers stub on a free loopback port, waits until it accepts
 * connections, and collects its output lines so tests can poll for the requests it received; its
 * Proxy can be copied into Station.Proxy before running.
 */
using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DBFuncs.Tests
{
    //Carpeta de trabajo del simulador (Root/sim) con la del lanzador encima (Root), como junto a DBFuncs.exe
    public class Station : IDisposable
    {
        static readonly string output = AppContext.BaseDirectory;
        /// <summary>
        /// Five levels up from the test output, e.g. tests/DBFuncs.Tests/bin/Debug/net10.0/ climbs
        /// to the repository root.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(output, "../../../../.."));
        /// <summary>
        /// Name of the configuration folder (e.g. Debug), so DBFuncs and the stub are taken from
        /// the same configuration as the tests.
        /// </summary>
        static readonly string configuration = new DirectoryInfo(output).Parent.Name;
        public static readonly string program = Path.Combine(root, "src/DBFuncs/DBFuncs/bin", configuration, "net10.0");
        public static readonly string servers = Path.Combine(root, "stubs/Servers/bin", configuration, "net10.0/Servers.dll");

        /// <summary>
        /// Request file each command reads, relative to its working folder; run(command, request)
        /// with a command not listed here throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> requests = new Dictionary<string, string>
        {
            ["newSession"] = "Data/Socrates/newSession.xml",
            ["endSession"] = "Data/Socrates/endSession.xml",
            ["checkUserActive"] = "Data/Socrates/checkUserActive.xml",
            ["insertUserActive"] = "Data/Socrates/insertUserActive.xml",
            ["insertAulasPS"] = "Data/Prosimulador/aulasPSRequest.xml",
            ["updateStatusAulaPS"] = "Data/Prosimulador/updateStatusAulaPS.xml",
            ["createPSSession"] = "Data/Prosimulador/createPSSession.xml",
            ["createPSDemo"] = "Data/Prosimulador/createPSDemo.xml",
            ["writePSSession"] = "Data/Prosimulador/writePSSession.xml",
            ["compSessionPSSocrates"] = "Data/Prosimulador/compSessionPSSocrates.xml",
            ["insertSessionToProsimulador"] = "Data/Prosimulador/insertSessionToProsimulador.xml",
            ["deleteSessionToProsimulador"] = "Data/Prosimulador/deleteSessionToProsimulador.xml",
        };

        /// <summary>
        /// A new random folder per instance, so tests never share files; format N gives 32 hex
        /// digits without hyphens.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dbfuncs-" + Guid.NewGuid().ToString("N"));
        public readonly string Dir;
        //Sin servidor: un puerto cerrado de esta máquina
        public string Proxy = "http://127.0.0.1:9";

        public Station()
        {
            Dir = Path.Combine(Root, "sim");
            // Both folders get the same layout because runIn can start the program in Root as well
            // as in Dir; File.Copy throws if DBFuncs has not been built for this configuration.
            foreach (string folder in new[] { Root, Dir })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Data/Socrates"));
                Directory.CreateDirectory(Path.Combine(folder, "Data/Prosimulador"));
                Directory.CreateDirectory(Path.Combine(folder, "Temp"));
                File.Copy(Path.Combine(program, "Data/Socrates/checkWS.xsl"), Path.Combine(folder, "Data/Socrates/checkWS.xsl"));
            }
        }

        public string path(string file) => Path.Combine(Dir, file);

        public string read(string file) => File.ReadAllText(path(file));

        //Escribe el fichero de petición del comando y lo ejecuta
        public void run(string command, string request)
        {
            // Overwrites any request left by an earlier run in the same station.
            File.WriteAllText(path(requests[command]), request);
            run(command);
        }

        /// <summary>
        /// A call with exactly two strings binds to run(command, request) instead, since normal
        /// form beats the params form; pass such command lines through runIn(Dir, ...).
        /// </summary>
        public void run(params string[] args) => runIn(Dir, args);

        public void runIn(string folder, params string[] args)
        {
            // Only stdout is redirected, and it is drained below so the child cannot stall on a
            // full pipe.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(program, "DBFuncs.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Proxy is read at each start, so changing it affects later runs only; removing
            // no_proxy keeps an inherited bypass list from sending requests around it.
            info.Environment["http_proxy"] = Proxy;
            info.Environment.Remove("no_proxy");
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                // ReadToEnd returns once the child closes stdout, so this mostly bounds the time
                // left until exit.
                Assert.True(process.WaitForExit(60000), "DBFuncs " + args[0] + " no termina");
            }
        }

        //Filas de la consulta, con sus columnas unidas por |
        public List<string> rows(string sql, string database = "sim/Data/Socrates/socrates.sqlite")
        {
            List<string> result = new List<string>();
            // database is relative to Root; the default reads the simulator's copy, while
            // Data/Socrates/socrates.sqlite would read the launcher's.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(Root, database)))
            {
                connection.Open();
                using (SQLiteDataReader reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns DBNull into an empty string, so a row (1, NULL,
                        // a) becomes 1||a.
                        result.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i]))));
                    }
                }
            }
            return result;
        }

        public void Dispose()
        {
            // Only IOException is ignored; other failures, such as access denied, still reach the
            // test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    //El servidor de sustitución de stubs/Servers, en un puerto libre de 127.0.0.1
    public class Server : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        public readonly string Proxy;

        public Server()
        {
            // Port 0 makes the system pick a free port, which is released before the stub binds
            // it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Proxy = "http://127.0.0.1:" + port;
            ProcessStartInfo info = new ProcessStartInfo("dotnet", new[] { Station.servers, port.ToString() }) { RedirectStandardOutput = true };
            process = Process.Start(info);
            // The handler runs on another thread, hence the lock; null Data marks the end of the
            // stream.
            process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.BeginOutputReadLine();
            // Tries a TCP connect every 100 ms, failing the test after 30 s without one.
            for (DateTime limit = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Assert.True(DateTime.Now < limit, "el servidor no arranca"); }
            }
        }

        //Las líneas de las peticiones recibidas que empiezan por operation, una vez llegadas count
        public List<string> received(string operation, int count)
        {
            for (DateTime limit = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
            {
                List<string> found;
                // The trailing space keeps newSession from matching lines for newSessionX.
                lock (lines) { found = lines.Where(l => l.StartsWith(operation + " ")).ToList(); }
                // After 10 s the lines found so far are returned even if fewer than count, so
                // callers should check the count; count 0 returns at once.
                if (found.Count >= count || DateTime.Now > limit)
                {
                    return found;
                }
            }
        }

        public void Dispose()
        {
            // true also kills any processes the stub started.
            process.Kill(true);
            process.Dispose();
        }
    }
}
