/*
 * Installs PasAR on Windows by unpacking a zip embedded in the executable into a fresh temporary
 * folder. If the package lacks a bundled node.exe, it downloads one and checks its SHA-256 hash.
 * It then runs the package's install.ps1 through Windows PowerShell. Main either runs Install
 * directly in a test mode or shows a small window while Install runs on a background thread and
 * reports status text back to it. The temporary folder is removed afterwards, whether or not the
 * install succeeded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class PasarInstaller
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Test mode runs the install synchronously with no progress callback and installs under
        // the given root. A failure is written to installer-error.txt there, and the process exits
        // with 1.
        if (args.Length == 2 && args[0] == "--test-root")
        {
            try { Install(args[1], null); return 0; }
            catch (Exception error)
            {
                // The root may not exist yet if Install failed before creating it, so it is
                // created before the error file is written.
                Directory.CreateDirectory(args[1]);
                File.WriteAllText(Path.Combine(args[1], "installer-error.txt"), error.ToString());
                return 1;
            }
        }

        Application.EnableVisualStyles();
        var form = new Form
        {
            Text="Instalar PasAR · TALLEVIA", Width=460, Height=220, StartPosition=FormStartPosition.CenterScreen,
            FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false,
            BackColor=Color.FromArgb(16,24,32), ForeColor=Color.White
        };
        var text = new Label { Text="Instalando PasAR…", Left=24, Top=24, Width=400, Height=68, Font=new Font("Segoe UI",12) };
        var progress = new ProgressBar { Left=24, Top=104, Width=390, Height=16, Style=ProgressBarStyle.Marquee };
        var close = new Button { Text="Cerrar", Left=304, Top=138, Width=110, Height=30, Visible=false };
        close.Click += delegate { form.Close(); };
        form.Controls.AddRange(new Control[]{text, progress, close});
        bool done=false;
        // The window cannot be closed until the install has ended, whether it succeeded or failed.
        form.FormClosing += delegate(object sender, FormClosingEventArgs e){ if(!done) e.Cancel=true; };
        form.Shown += async delegate
        {
            // Install runs on a thread-pool thread, so each progress message is sent to the UI
            // thread through BeginInvoke. After the await, the code is back on the UI thread and
            // can set the label directly.
            try { await Task.Run(delegate{ Install(null, message => form.BeginInvoke((Action)delegate{ text.Text=message; })); }); text.Text="PasAR instalado.\nEscanea el QR del panel que se ha abierto."; }
            catch (Exception error){ text.Text="No se pudo completar la instalación."; MessageBox.Show(form, error.Message, "PasAR", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            done=true; progress.Visible=false; close.Visible=true;
        };
        Application.Run(form);
        // The windowed path always returns 0; any failure is shown to the user in a message box
        // instead.
        return 0;
    }
    private sealed class DownloadClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // 180000 ms is 3 minutes. Timeout covers getting the response, and ReadWriteTimeout
            // covers each stream read, which only HttpWebRequest exposes; both only for
            // synchronous requests.
            request.Timeout = 180000;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.ReadWriteTimeout = 180000;
            return request;
        }
    }

    // Trailing backslashes are doubled, so they do not escape the closing quote.
    private static string Quote(string value) { return "\"" + value + new string('\\', value.Length-value.TrimEnd('\\').Length) + "\""; }

    /// <summary>
    /// testRoot is null for a normal install, and report may be null. Any failure is thrown to the
    /// caller.
    /// </summary>
    private static void Install(string testRoot, Action<string> report)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder. The
        // cleanup step checks for the "PasAR-" prefix.
        string work = Path.Combine(Path.GetTempPath(), "PasAR-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string zip = Path.Combine(work, "PasAR.zip");
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("PasAR.Package"))
            using (FileStream output = File.Create(zip))
            {
                // The stream is null when the resource is absent. File.Create has already made an
                // empty zip by then, which the cleanup step removes.
                if (resource == null) throw new InvalidOperationException("Falta el paquete de PasAR. Descarga de nuevo el instalador.");
                resource.CopyTo(output);
            }
            string extract = Path.Combine(work, "archivos");
            ZipFile.ExtractToDirectory(zip, extract);

            string node = Path.Combine(extract, "PasAR-Windows", "runtime", "node.exe");
            // node.exe is downloaded only when the package does not ship it.
            if (!File.Exists(node))
            {
                if (report != null) report("Preparando PasAR…\nLa primera instalación necesita Internet.");
                Directory.CreateDirectory(Path.GetDirectoryName(node));
                // This sets TLS 1.2 for the whole process before the HTTPS download.
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                try
                {
                    using (var client = new DownloadClient())
                    {
                        // Timeout and ReadWriteTimeout do not apply to asynchronous requests, so the
                        // download is cancelled here once 180000 ms pass without progress.
                        int last=Environment.TickCount;
                        client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                        {
                            last=Environment.TickCount;
                            if (report != null) report("Preparando PasAR… " + e.ProgressPercentage + "%\nNo cierres esta ventana.");
                        };
                        Task download=client.DownloadFileTaskAsync(new Uri("https://nodejs.org/dist/v24.19.0/win-x64/node.exe"), node);
                        // WaitAny returns -1 after each one-second wait while the download is
                        // still running. Int subtraction on TickCount stays correct across its
                        // wraparound. For example, if the last progress was at tick 1000 and the
                        // current tick is 182001, the download is cancelled; the task then ends as
                        // cancelled and the loop exits.
                        while (Task.WaitAny(new Task[]{download}, 1000) < 0)
                            if (Environment.TickCount-last > 180000) client.CancelAsync();
                        // GetResult rethrows the task's own exception rather than wrapping it in
                        // an AggregateException.
                        download.GetAwaiter().GetResult();
                    }
                    using (var sha=SHA256.Create())
                    using (var file=File.OpenRead(node))
                    {
                        // The hash is formatted as lowercase hex without dashes so it can be
                        // compared directly with the expected string.
                        string hash=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
                        if (hash!="3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237")
                            throw new InvalidOperationException("La descarga no supera la comprobación de integridad.");
                    }
                }
                catch (Exception error)
                {
                    // This removes a partial or rejected file. Any delete error is ignored so the
                    // download error is the one reported.
                    try { File.Delete(node); } catch {}
                    throw new InvalidOperationException("No se pudo descargar un componente de PasAR. Comprueba Internet y vuelve a abrir el instalador. "+error.Message);
                }
            }

            if (report != null) report("Instalando PasAR…\nEl panel con el QR se abrirá al terminar.");
            string installer = Path.Combine(extract, "PasAR-Windows", "native", "windows", "install.ps1");
            // PowerShell is started by its full path under the System folder instead of a PATH
            // lookup, and its output is captured for error reports.
            var start = new ProcessStartInfo
            {
                FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                      "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments="-NoProfile -ExecutionPolicy Bypass -File " + Quote(installer),
                UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true
            };
            if (testRoot != null)
            {
                Directory.CreateDirectory(testRoot);
                // In test mode the script gets the full root path and is told not to create
                // shortcuts or launch anything.
                start.Arguments += " -InstallationRoot " + Quote(Path.GetFullPath(testRoot)) + " -NoShortcuts -NoLaunch";
            }
            using (Process process=Process.Start(start))
            {
                // Both pipes are read before WaitForExit, so the script cannot block on a full
                // output buffer.
                Task<string> output=process.StandardOutput.ReadToEndAsync();
                Task<string> error=process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                Task.WaitAll(output,error);
                if (process.ExitCode!=0) throw new InvalidOperationException(output.Result+"\n"+error.Result);
            }
        }
        finally
        {
            // Separators are trimmed so that paths like "C:\Temp\" and "C:\Temp" compare equal.
            string parent=Path.GetDirectoryName(Path.GetFullPath(work)).TrimEnd(Path.DirectorySeparatorChar);
            string temp=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // The folder is deleted only when it sits directly in the temp directory and carries
            // the "PasAR-" prefix.
            if (parent.Equals(temp,StringComparison.OrdinalIgnoreCase) && Path.GetFileName(work).StartsWith("PasAR-"))
            {
                // Cleanup errors are ignored so they cannot replace the install's result or
                // exception.
                try { Directory.Delete(work,true); } catch {}
            }
        }
    }
}
