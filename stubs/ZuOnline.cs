// Stand-in for the game client ZuOnline.exe, published on the stand-in patch
// host so the installer and updater download it. It logs its arguments,
// connects to port 49119 at the address after "pk_dtx.rez", stays running
// while that connection is open, and exits with code 1 when it cannot connect.
using System;
using System.IO;
using System.Net.Sockets;

static class ZuOnline
{
    static void Log(string text)
    {
        string dir = Environment.GetEnvironmentVariable("IXLAVAN_LOGS") ?? Path.GetTempPath();
        File.AppendAllText(Path.Combine(dir, "client.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
    }

    static int Main(string[] args)
    {
        Log("started in " + Environment.CurrentDirectory + " with: " + string.Join(" ", args));
        int i = Array.IndexOf(args, "pk_dtx.rez");
        string ip = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        try
        {
            using (TcpClient c = new TcpClient(ip, 49119))
            {
                Log("connected to " + ip + ":49119");
                while (c.GetStream().ReadByte() >= 0) { }
                Log("the server closed the connection");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Log("cannot connect to " + ip + ":49119: " + ex.Message);
            return 1;
        }
    }
}
