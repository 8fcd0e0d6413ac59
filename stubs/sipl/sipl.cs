// Stand-in for the sipl app runtime, which can't be had here; it does what setup.exe's calls need.
// "run FILE ARGS..." logs its arguments to sipl.log beside sipl.exe and prints FILE's text as the
// script's output; "--init --user=NAME" writes a plain account file (not an SQLite database);
// "--port=N" serves a short page on 127.0.0.1:N until the process is stopped.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

internal static class Sipl {
  static int Main(string[] arguments) {
    if (arguments.Length < 2 || arguments[0] != "run") return 0;
    string file = arguments[1];
    if (!File.Exists(file)) {
      Console.Error.WriteLine("sipl: " + file + " does not exist.");
      return 1;
    }
    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sipl.log"), string.Join(" ", arguments) + "\n");
    Console.Write(File.ReadAllText(file));
    if (arguments.Contains("--init")) {
      string password = Environment.GetEnvironmentVariable("SIPL_CABINET_PASSWORD");
      if (string.IsNullOrEmpty(password)) {
        Console.Error.WriteLine("sipl: SIPL_CABINET_PASSWORD is not set.");
        return 1;
      }
      string user = arguments.First(argument => argument.StartsWith("--user=")).Substring(7);
      using (SHA256 sha = SHA256.Create()) {
        string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
        Directory.CreateDirectory("data");
        File.WriteAllText(Path.Combine("data", "cabinet.sqlite"), user + " " + hash + "\n");
      }
      return 0;
    }
    string port = arguments.FirstOrDefault(argument => argument.StartsWith("--port="));
    if (port == null) return 0;
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + port.Substring(7) + "/");
    listener.Start();
    byte[] page = Encoding.UTF8.GetBytes("<p>" + WebUtility.HtmlEncode(file) + " is running.</p>\n");
    while (true)
      using (HttpListenerResponse response = listener.GetContext().Response) {
        response.ContentType = "text/html";
        response.OutputStream.Write(page, 0, page.Length);
      }
  }
}
