// =====================================================================
//  ServidorPC - SUBSTITUTO (stand-in) do servidor HTTP do PC
//  ----------------------------------------------------------------------
//  Nao e o servidor real: serve so o que o RuntimeSyncHost chama, a partir
//  de pastas reais, para testes e uso local.
//
//    GET  /sync/list?t=TOKEN          arquivos da PASTA_COMPARTILHADA
//    GET  /compartilhado/<nome>       bytes do arquivo (sem token)
//    GET  /sync/inbox?t=TOKEN         arquivos da PASTA_INBOX
//    POST /comfy/upload/<nome>?t=TOKEN grava o corpo na PASTA_INBOX
//
//  Uso: ServidorPC PORTA PASTA_COMPARTILHADA PASTA_INBOX TOKEN
// =====================================================================
using System;
using System.IO;
using System.Net;
using System.Text;

class ServidorPC
{
    static string Compartilhado, Inbox, Token;

    static void Main(string[] args)
    {
        if (args.Length < 4) { Console.Error.WriteLine("uso: ServidorPC PORTA PASTA_COMPARTILHADA PASTA_INBOX TOKEN"); Environment.Exit(2); }
        Compartilhado = args[1]; Inbox = args[2]; Token = args[3];
        Directory.CreateDirectory(Compartilhado);
        Directory.CreateDirectory(Inbox);

        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        Console.WriteLine("ServidorPC ouvindo em http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            try { Atender(ctx.Request, ctx.Response); }
            catch (Exception ex) { Console.Error.WriteLine("erro: " + ex.Message); try { ctx.Response.StatusCode = 500; } catch { } }
            try { ctx.Response.Close(); } catch { }
        }
    }

    static void Atender(HttpListenerRequest req, HttpListenerResponse resp)
    {
        string caminho = req.RawUrl.Split('?')[0];
        bool tokenOk = req.QueryString["t"] == Token;

        if (req.HttpMethod == "GET" && caminho.StartsWith("/compartilhado/"))
        {
            string arq = Arquivo(Compartilhado, caminho.Substring("/compartilhado/".Length));
            if (arq == null || !File.Exists(arq)) { resp.StatusCode = 404; return; }
            using (FileStream fs = File.OpenRead(arq))
            {
                resp.ContentType = "application/octet-stream";
                resp.ContentLength64 = fs.Length;
                fs.CopyTo(resp.OutputStream);
            }
        }
        else if (req.HttpMethod == "GET" && (caminho == "/sync/list" || caminho == "/sync/inbox"))
        {
            if (!tokenOk) { resp.StatusCode = 403; return; }
            StringBuilder sb = new StringBuilder();
            foreach (string f in Directory.GetFiles(caminho == "/sync/list" ? Compartilhado : Inbox))
                sb.Append(Uri.EscapeDataString(Path.GetFileName(f))).Append('\t').Append(new FileInfo(f).Length).Append('\n');
            byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
            resp.ContentType = "text/plain; charset=utf-8";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
        }
        else if (req.HttpMethod == "POST" && caminho.StartsWith("/comfy/upload/"))
        {
            if (!tokenOk) { resp.StatusCode = 403; return; }
            string arq = Arquivo(Inbox, caminho.Substring("/comfy/upload/".Length));
            if (arq == null) { resp.StatusCode = 400; return; }
            using (FileStream fs = File.Create(arq)) req.InputStream.CopyTo(fs);
            resp.StatusCode = 200;
        }
        else resp.StatusCode = 404;
    }

    // So aceita um nome simples dentro da pasta.
    static string Arquivo(string pasta, string escapado)
    {
        string nome = Uri.UnescapeDataString(escapado);
        if (nome.Length == 0 || nome != Path.GetFileName(nome) || nome == "..") return null;
        return Path.Combine(pasta, nome);
    }
}
