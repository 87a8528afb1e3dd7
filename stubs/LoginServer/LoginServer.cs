// Stand-in for the game's login and download server, on 127.0.0.1, speaking the launcher's protocol.
// Usage: LoginServer PORT CONTENT USERNAME PASSWORD [API_VERSION]
// A manifest path P serves the files under CONTENT/P/, read at each request; while CONTENT/P.unreleased
// exists, P is served unreleased. Each file's key and IV come from its content.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;

public static class LoginServer
{
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args[2], args[3], args.Length > 4 ? int.Parse(args[4]) : 1);
        Console.WriteLine("Serving " + args[1] + " at http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string content, string username, string password, int apiVersion)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Thread thread = new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath.Substring(1);
                    string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = path.StartsWith("download/")
                        ? Download(content, path.Substring("download/".Length))
                        : Encoding.UTF8.GetBytes(Answer(content, path, HttpUtility.ParseQueryString(form), username, password, apiVersion).ToJsonString());
                    if (answer == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(answer);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                    // closed, or the launcher hung up
                }
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    private static JsonObject Answer(string content, string path, System.Collections.Specialized.NameValueCollection form,
                                     string username, string password, int apiVersion)
    {
        if (path == "version")
            return new JsonObject { ["result"] = true, ["api_version"] = apiVersion };
        if (path != "manifest" && (form["username"] != username || form["password"] != password))
            return new JsonObject { ["result"] = false, ["message"] = "Invalid username or password." };
        string folder = Path.Combine(content, path);
        if (!Directory.Exists(folder))
            return new JsonObject { ["result"] = false, ["message"] = "Unknown request." };

        bool released = !File.Exists(folder + ".unreleased");
        JsonArray files = new JsonArray();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            byte[] data = File.ReadAllBytes(file);
            byte[] key;
            byte[] blob = Encrypt(data, out key);
            files.Add(new JsonObject
            {
                ["path"] = Path.GetRelativePath(folder, file).Replace('\\', '/'),
                ["length"] = data.Length,
                ["encrypted_length"] = blob.Length,
                ["hash"] = Convert.ToHexStringLower(SHA256.HashData(data)),
                ["encrypted_hash"] = Convert.ToHexStringLower(SHA256.HashData(blob)),
                ["key"] = released ? Convert.ToHexStringLower(key) : "preload"
            });
        }
        return new JsonObject { ["result"] = true, ["released"] = released, ["mac"] = files };
    }

    private static byte[] Download(string content, string encryptedHash)
    {
        foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
        {
            byte[] key;
            byte[] blob = Encrypt(File.ReadAllBytes(file), out key);
            if (Convert.ToHexStringLower(SHA256.HashData(blob)) == encryptedHash)
                return blob;
        }
        return null;
    }

    // The blob that the launcher downloads: a 16-byte IV, then the AES-CBC (PKCS7) ciphertext of the data.
    public static byte[] Encrypt(byte[] data, out byte[] key)
    {
        key = HMACSHA256.HashData(Encoding.ASCII.GetBytes("key"), data);
        byte[] iv = HMACSHA256.HashData(Encoding.ASCII.GetBytes("iv"), data).Take(16).ToArray();
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            return iv.Concat(aes.EncryptCbc(data, iv)).ToArray();
        }
    }
}
