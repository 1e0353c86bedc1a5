// Stand-in update server: UpdateServer <gameFolder> <port> <version> <releaseId>
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: UpdateServer <gameFolder> <port> <version> <releaseId>");
    return 2;
}
using var server = new UpdateServer(int.Parse(args[1]));
var release = server.Publish(args[0], args[2], long.Parse(args[3]));
Console.WriteLine("Serving release " + release.release_id + " (" + release.files.Count + " files) at " + server.Url);
Thread.Sleep(Timeout.Infinite);
return 0;
