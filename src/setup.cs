/*
 * Unpacks an embedded zip payload into a per-app folder under local application data, then runs
 * the app through the bundled sipl.exe and, when a port is set, opens it in the browser. Main
 * reads the newline-separated app.txt resource and uses its fields by index: 0 folder and mutex
 * name, 1 display name, 2 entry, 3 arguments, 4 revision, 5 port. It holds a named mutex so only
 * one setup runs per app, then calls Install and Launch in that order. Any exception inside the
 * outer try ends in an error box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Setup {
  /// <summary>
  /// A missing resource gives a null stream, which the StreamReader constructor rejects with an
  /// exception.
  /// </summary>
  static string Resource(string name) {
    using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
      return reader.ReadToEnd();
  }

  [STAThread]
  static int Main(string[] arguments) {
    string[] app = Resource("app.txt").Split('\n');
    string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelviVio", "Apps", app[0]);
    try {
      using (Mutex setup = new Mutex(false, @"Local\BelviVio.App." + app[0])) {
        try {
          // WaitOne(0) tests the mutex without blocking, and a second instance exits with 0. An
          // AbandonedMutexException still grants ownership, so catching it lets setup continue as
          // owner.
          if (!setup.WaitOne(0)) {
            MessageBox.Show(app[1] + " is already running.", app[1]);
            return 0;
          }
        } catch (AbandonedMutexException) {
        }
        try {
          Install(install, app[4]);
          if (arguments.Length == 1 && arguments[0] == "--extract-only") return 0;
          return Launch(install, app);
        } finally {
          // Runs only after this thread has acquired the mutex, either through WaitOne or the
          // abandoned case.
          setup.ReleaseMutex();
        }
      }
    } catch (Exception exception) {
      MessageBox.Show(exception.Message, app[1], MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static void Install(string install, string revision) {
    string marker = Path.Combine(install, ".release");
    // The marker is written only after every entry is extracted, so an interrupted install repeats
    // on the next run.
    if (File.Exists(marker) && File.ReadAllText(marker) == revision) return;
    Directory.CreateDirectory(install);
    // The trailing separator keeps the prefix check from accepting a sibling folder, such as
    // "Apps\cabinetX" for "Apps\cabinet".
    string root = Path.GetFullPath(install) + Path.DirectorySeparatorChar;
    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
      foreach (ZipArchiveEntry entry in archive.Entries) {
        string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
        // Rejects entries that resolve outside the root, such as "../x", and directory entries
        // such as "sub/", whose Name is empty.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0) throw new InvalidDataException("Invalid file in the " + Path.GetFileName(install) + " installer.");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Each entry is written to a fresh file, since CreateNew fails if the name exists, and is
        // then swapped into place.
        string temporary = target + ".new-" + Guid.NewGuid().ToString("N");
        try {
          using (Stream source = entry.Open()) using (FileStream output = new FileStream(temporary, FileMode.CreateNew)) source.CopyTo(output);
          if (File.Exists(target)) {
            // An existing config.json is kept. The continue still runs the finally block, which
            // deletes the extracted copy.
            if (Path.GetFileName(target) == "config.json") continue;
            File.Replace(temporary, target, null);
          } else File.Move(temporary, target);
        } finally {
          if (File.Exists(temporary)) File.Delete(temporary);
        }
      }
    File.WriteAllText(marker, revision);
  }

  static ProcessStartInfo Command(string install, string entry, string arguments) {
    string target = Path.Combine(install, entry);
    // The target path is quoted but the arguments are appended as given. Redirecting output
    // requires UseShellExecute to be false.
    return new ProcessStartInfo(Path.Combine(install, "sipl.exe"), "run \"" + target + "\" " + arguments) {
      WorkingDirectory = Path.GetDirectoryName(target),
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
  }

  static int Launch(string install, string[] app) {
    ProcessStartInfo command = Command(install, app[2], app[3]);
    int port = int.Parse(app[5]);
    if (port > 0 && IsListening(port)) throw new InvalidOperationException("A program is already using local port " + port + ".");
    // On the first cabinet run with no database, asks for a password and passes it to an init run
    // through an environment variable.
    if (app[0] == "cabinet" && !File.Exists(Path.Combine(command.WorkingDirectory, "data", "cabinet.sqlite"))) {
      string password = CabinetPassword();
      // Cancelling the dialog exits with 0 without launching.
      if (password == null) return 0;
      ProcessStartInfo start = Command(install, app[2], "--init --user=owner");
      start.EnvironmentVariables["SIPL_CABINET_PASSWORD"] = password;
      using (Process process = Process.Start(start)) {
        // Standard output is drained in the background and standard error read before waiting, so
        // the child cannot stall on a full pipe.
        process.StandardOutput.ReadToEndAsync();
        string message = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(message.Trim());
      }
    }
    using (Process process = Process.Start(command)) {
      // Both pipes are read asynchronously so the child never blocks on a full buffer.
      Task<string> output = process.StandardOutput.ReadToEndAsync();
      Task<string> error = process.StandardError.ReadToEndAsync();
      if (port > 0) {
        // Polls up to 100 times at 100 ms, about 10 seconds, and opens the default browser once
        // the port accepts a connection.
        for (int i = 0; i < 100 && !process.HasExited; i++) {
          if (IsListening(port)) { Process.Start("http://127.0.0.1:" + port + "/"); break; }
          Thread.Sleep(100);
        }
        // Reached even if the port never opened. The message box blocks, and OK kills the app and
        // returns 0.
        if (!process.HasExited) {
          MessageBox.Show(app[1] + " is running in your browser. Select OK to stop it.", app[1], MessageBoxButtons.OK, MessageBoxIcon.Information);
          if (!process.HasExited) process.Kill();
          process.WaitForExit();
          return 0;
        }
      }
      process.WaitForExit();
      if (process.ExitCode != 0) {
        // Error text comes first, then output. If both are empty, the exit code is reported
        // instead.
        string message = (error.Result + "\n" + output.Result).Trim();
        throw new InvalidOperationException(message.Length > 0 ? message : "The app exited with code " + process.ExitCode + ".");
      }
      return 0;
    }
  }

  static bool IsListening(int port) {
    using (TcpClient client = new TcpClient()) {
      // A completed connect means something is listening, and a refused one raises
      // SocketException.
      try { client.Connect("127.0.0.1", port); return true; }
      catch (SocketException) { return false; }
    }
  }

  static string CabinetPassword() {
    using (Form form = new Form { Text = "Set up Cabinet", Width = 430, Height = 166, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false }) {
      Label label = new Label { Left = 15, Top = 16, Width = 380, Text = "Choose a password for the local owner account (12+ characters)." };
      TextBox password = new TextBox { Left = 15, Top = 42, Width = 385, UseSystemPasswordChar = true };
      Button create = new Button { Left = 270, Top = 78, Width = 130, Text = "Create account", Enabled = false, DialogResult = DialogResult.OK };
      // Create stays disabled below 12 characters. Closing the window returns Cancel, so the
      // method returns null.
      password.TextChanged += (sender, args) => create.Enabled = password.Text.Length >= 12;
      form.Controls.AddRange(new Control[] { label, password, create });
      form.AcceptButton = create;
      return form.ShowDialog() == DialogResult.OK ? password.Text : null;
    }
  }
}
