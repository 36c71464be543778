// Stand-in for the tool's web server: on 127.0.0.1, it serves the update check's files (version,
// changelog, update location, update file) from a folder and takes the bug report form.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

public sealed class WebServer
{
    readonly HttpListener _listener = new HttpListener();
    readonly string _folder;

    /// <summary>Usage: WebServer PORT FOLDER. Runs until killed.</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: WebServer PORT FOLDER");
            return 2;
        }
        new WebServer(int.Parse(args[0]), args[1]).Start().Wait();
        return 0;
    }

    public WebServer(int port, string folder)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    /// <summary>Starts listening; the task ends when Stop is called.</summary>
    public Task Start()
    {
        _listener.Start();
        Console.WriteLine("Serving " + _folder + " at " + string.Join(" ", _listener.Prefixes));
        return Task.Run(Serve);
    }

    public void Stop()
    {
        _listener.Close();
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            try
            {
                Answer(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath);
        byte[] body;
        if (request.HttpMethod == "POST")
            body = Encoding.UTF8.GetBytes(TakeReport(request));
        else
        {
            string path = Path.Combine(_folder, Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/')));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            body = File.ReadAllBytes(path);
            // Version and update location are compared and used as they are: no trailing newline.
            if (path.EndsWith(".txt"))
                body = Encoding.UTF8.GetBytes(File.ReadAllText(path).TrimEnd());
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>Prints the form's fields and appends them to reports.txt in the folder; answers 1, or 0
    /// when the report cannot be stored, as the tool expects.</summary>
    string TakeReport(HttpListenerRequest request)
    {
        string data;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            data = reader.ReadToEnd();
        var report = new StringBuilder();
        foreach (string pair in data.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=', 2);
            report.Append(WebUtility.UrlDecode(kv[0])).Append(": ").AppendLine(kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
        }
        report.AppendLine("--");
        Console.Write(report);
        try
        {
            File.AppendAllText(Path.Combine(_folder, "reports.txt"), report.ToString());
            return "1";
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return "0";
        }
    }
}
