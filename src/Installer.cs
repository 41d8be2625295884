/*
 * Installs a program carried inside this executable. It reads optional title, folder and
 * executable names from an embedded config resource, extracts an embedded zip into a folder under
 * the user's local application data, and adds a desktop shortcut to the extracted executable. A
 * small dialog shows progress while a BackgroundWorker does the work off the UI thread, and the
 * dialog closes when the worker finishes. An exception from the work is kept in a shared variable
 * and shown after the message loop ends; otherwise the user is offered to start the program.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

internal static class Installer
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();

        string title = "Hantera";
        string folder = "Hantera";
        string exe = "Hantera.exe";
        var asm = Assembly.GetExecutingAssembly();
        using (var config = asm.GetManifestResourceStream("config.txt"))
        {
            if (config != null)
            {
                // Splitting only on '\n' leaves a trailing '\r' on CRLF lines, which Trim removes.
                // The lines are read in order as title, folder and exe, and a blank or absent line
                // keeps the default above.
                var lines = new StreamReader(config).ReadToEnd().Split('\n');
                if (lines.Length > 0 && lines[0].Trim() != "") title = lines[0].Trim();
                if (lines.Length > 1 && lines[1].Trim() != "") folder = lines[1].Trim();
                if (lines.Length > 2 && lines[2].Trim() != "") exe = lines[2].Trim();
            }
        }

        string target = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), folder);

        var form = new Form();
        form.Text = title + " - Instalador";
        form.Width = 460; form.Height = 170;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;

        var lbl = new Label();
        lbl.Left = 15; lbl.Top = 15; lbl.Width = 420; lbl.Height = 40;
        lbl.Text = "Instalando " + title + " em:\n" + target;
        var bar = new ProgressBar();
        bar.Left = 15; bar.Top = 70; bar.Width = 415; bar.Height = 22;
        var status = new Label();
        status.Left = 15; status.Top = 100; status.Width = 420; status.Height = 20;
        form.Controls.Add(lbl);
        form.Controls.Add(bar);
        form.Controls.Add(status);

        // Set on the worker thread and read only after Application.Run returns, which happens once
        // RunWorkerCompleted has closed the form.
        Exception error = null;
        var worker = new BackgroundWorker();
        worker.WorkerReportsProgress = true;
        worker.DoWork += (object s, DoWorkEventArgs e) =>
        {
            try
            {
                // If the zip resource is missing, stream is null and the ZipArchive constructor
                // throws ArgumentNullException, which the outer catch records as the install
                // error.
                using (var stream = asm.GetManifestResourceStream("client.zip"))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    int total = zip.Entries.Count, done = 0;
                    foreach (var entry in zip.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(target, entry.FullName));
                        // Skips entries that resolve outside target, such as "../x.dll". The
                        // appended separator stops a sibling folder like "HanteraOld" from passing
                        // the prefix test. Skipped entries do not count toward done.
                        if (!dest.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Directory entries end in "/" and have an empty Name.
                        if (entry.FullName.EndsWith("/") || entry.Name == "")
                            Directory.CreateDirectory(dest);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            // Overwriting lets a reinstall replace existing files.
                            entry.ExtractToFile(dest, true);
                        }
                        done++;
                        // Progress is reported only every 25 entries. With 60 entries the bar
                        // shows 41 and then 83, and the form closes without reaching 100. total is
                        // nonzero whenever this runs, because done has reached 25.
                        if (done % 25 == 0) worker.ReportProgress(done * 100 / total, entry.FullName);
                    }
                }

                // atalho: usa WScript.Shell via COM late binding
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Null when WScript.Shell is not registered, and left null where the runtime has no
                // COM (Mono throws NotImplementedException); the shortcut step is then skipped without error.
                Type t = null;
                try { t = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { }
                if (t != null)
                {
                    var shell = Activator.CreateInstance(t);
                    var lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                        null, shell, new object[] { Path.Combine(desktop, title + ".lnk") });
                    var lt = lnk.GetType();
                    lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null,
                        lnk, new object[] { Path.Combine(target, exe) });
                    lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null,
                        lnk, new object[] { target });
                    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                }
            }
            catch (Exception ex) { error = ex; }
        };
        worker.ProgressChanged += (object s, ProgressChangedEventArgs e) =>
        {
            // The clamp keeps the value within Maximum, since setting Value above it throws.
            bar.Value = Math.Min(bar.Maximum, e.ProgressPercentage);
            status.Text = e.UserState as string;
        };
        worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs e) => form.Close();

        // Starting the work from Shown means the window is already visible before progress updates
        // or Close arrive.
        form.Shown += (object s, EventArgs e) => worker.RunWorkerAsync();
        Application.Run(form);

        if (error != null)
        {
            MessageBox.Show("Erro na instalacao: " + error.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var result = MessageBox.Show("Instalacao concluida! Um atalho foi criado na area de trabalho." +
            "\n\nDeseja abrir o jogo agora?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (result == DialogResult.Yes)
        {
            // Runs from the install folder, the same working directory the shortcut uses.
            Process.Start(new ProcessStartInfo(Path.Combine(target, exe)) { WorkingDirectory = target });
        }
    }
}
