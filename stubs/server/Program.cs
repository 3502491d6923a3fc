// Starts the stand-in root server: RootServer [address] [port], by default 127.0.0.1 8080 as cfg.yaml names it.
var server = new ZenvaRex.Stubs.RootServer(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? int.Parse(args[1]) : 8080);
server.Start();
Console.WriteLine("stand-in root server on " + server.baseUrl);
await Task.Delay(Timeout.Infinite);
