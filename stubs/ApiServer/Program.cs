// Starts the stand-in API server on 127.0.0.1 at the port given on the command line (5080 when
// none is given), until Ctrl+C.
using Calrivel.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
ApiServer server = new ApiServer(AppContext.BaseDirectory);
await server.StartAsync(port);
Console.WriteLine("Stand-in API at " + server.Url + " - point the app's ApiUrl setting here. Ctrl+C stops it.");
TaskCompletionSource stopped = new();
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
await server.DisposeAsync();
