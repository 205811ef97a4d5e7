// Example start: creates AltServer on the host and port given (default 0.0.0.0 13000) with the
// constructor's other defaults (Community licence), prints its events and runs until Ctrl+C or SIGTERM.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Nornenor.AltTester.Server;

// Arguments are read by position, so a port can be given only after a host. int.Parse throws on a
// non-numeric port such as "abc", which ends the program before any server is built.
string host = args.Length > 0 ? args[0] : "0.0.0.0";
int port = args.Length > 1 ? int.Parse(args[1]) : 13000;

var server = new AltServer(host, port, Console.WriteLine);
server.AppConnectedHandler += totalApps => Console.WriteLine($"Event AppConnected: {totalApps} apps");
server.DriverConnectedHandler += totalDrivers => Console.WriteLine($"Event DriverConnected: {totalDrivers} drivers");
server.OnPlatformConnected += (appId, platform, gameEngine) => Console.WriteLine($"Event PlatformConnected: app {appId}, platform {platform}, engine {gameEngine}");
server.CommandTrackingHandler += commands => Console.WriteLine($"Event CommandTracking: {string.Join(", ", commands.Select(command => $"{command.Key}={command.Value}"))}");
server.ConnectionLimitExceededHandler += () => Console.WriteLine("Event ConnectionLimitExceeded");
server.DriverConnectionLimitExceededHandler += () => Console.WriteLine("Event DriverConnectionLimitExceeded");
// These four events are static members of AltServer, so their handlers attach to the class and not
// to this server instance.
AltServer.MCPDriverConnectionLimitExceededHandler += () => Console.WriteLine("Event MCPDriverConnectionLimitExceeded");
AltServer.CLIDriverConnectionLimitExceededHandler += () => Console.WriteLine("Event CLIDriverConnectionLimitExceeded");
AltServer.EngineVersionConnectedHandler += engineVersion => Console.WriteLine($"Event EngineVersionConnected: {engineVersion}");
AltServer.TypeOfSDKConnectedHandler += appSDKType => Console.WriteLine($"Event TypeOfSDKConnected: {appSDKType}");

using var stopped = new ManualResetEventSlim();
// Setting Cancel keeps Ctrl+C from ending the process at once, so stopped.Wait returns and
// server.Stop still runs.
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
// The SIGTERM handler works the same way, and its registration stays active until the end of the
// program through using.
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });

server.Start();
stopped.Wait();
server.Stop();
