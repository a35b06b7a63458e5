// =====================================================================
//  RuntimeSyncHost - sincronizacao de pastas PC <-> VM
//  ----------------------------------------------------------------------
//  Faz a ponte entre uma pasta servida pelo PC (via HTTP) e uma pasta
//  local na VM.
//
//  Sentidos:
//    RECEBER : PC  -> VM    (tudo que o servidor lista em /sync/list)
//    ENVIAR  : VM  -> PC    (arquivos da PastaEnviar) - padrao DESLIGADO na VM
//
//  Seguranca de transferencia: cada arquivo baixa num ".parcial" e so vira
//  definitivo quando o tamanho confere. Arquivo novo OU com tamanho
//  diferente do que ja existe.
//
//  Compile:  csc /nologo /optimize+ /target:exe /out:RuntimeSyncHost.exe RuntimeSyncHost.cs
// =====================================================================
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;

class RuntimeSyncHost
{
    // ------------------ opcoes padrao (o .ini sobrescreve) ------------------
    static string Servidor = "https://files.example";
    static string Token = "YOUR_TOKEN_HERE";
    static string PastaReceber = @"I:\Apps\SalsaNOW\ComfyUI-H3\ComfyUI_windows_portable\ComfyUI\input";
    static string PastaEnviar = @"I:\Apps\SalsaNOW\ComfyUI-H3\compartilhado";
    static int Intervalo = 3;              // segundos entre ciclos
    static bool Silencioso = false;        // true quando rodar como servico
    static bool EnviarAtivo = false;       // subir pra PC? na VM fica off
    static string ConfigPath;

    static void Main()
    {
        ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuntimeSyncHost.ini");
        // If the platform rejects this protocol combination, the default setting stays in effect.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { }
        ServicePointManager.DefaultConnectionLimit = 8;

        // detecta se ha console (modo servico nao tem)
        try { temConsole = Console.WindowHeight > 0; } catch { temConsole = false; }
        if (temConsole)
            try { Console.Title = "RuntimeSyncHost - sincronizacao de pastas"; } catch { }
        // The log path is set only after the config is read, so LerConfig must not call L.
        LerConfig();
        LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuntimeSyncHost.log");

        if (temConsole)
        {
            Console.WriteLine("=====================================================");
            Console.WriteLine(" RuntimeSyncHost  -  sincronizacao PC <-> VM");
            Console.WriteLine("=====================================================");
            Console.WriteLine(" Servidor : " + Servidor);
            Console.WriteLine(" Receber  : " + PastaReceber);
            Console.WriteLine(" Enviar   : " + PastaEnviar);
            Console.WriteLine(" Intervalo: " + Intervalo + "s");
            Console.WriteLine("-----------------------------------------------------");
        }
        L("iniciado.");

        try { Directory.CreateDirectory(PastaReceber); } catch { }
        try { Directory.CreateDirectory(PastaEnviar); } catch { }

        while (true)
        {
            try
            {
                Receber();
                if (EnviarAtivo) Enviar();
            }
            catch (Exception ex) { erros++; L("erro no ciclo: " + ex.Message); }
            DesenharStatus();
            // Guards the wait against an interval below 1, which would otherwise never sleep.
            Thread.Sleep(Math.Max(1, Intervalo) * 1000);
        }
    }

    // ------------------ status numa linha so ------------------
    static void DesenharStatus()
    {
        if (!temConsole || Silencioso) return;   // roda como servico: nao mexe no console
        // The trailing spaces clear leftover characters from a longer previous line.
        try { Console.Write("\r  baixados:" + baixados + "  enviados:" + enviados + "  erros:" + erros + "   "); } catch { }
    }

    // ------------------ log ------------------
    static string LogPath;
    static int baixados = 0, enviados = 0, erros = 0;
    static bool temConsole = true;
    static void L(string msg)
    {
        string t = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
        // The blank line first moves off the "\r" status line, so the message does not overwrite
        // it.
        if (temConsole && !Silencioso) { try { Console.WriteLine(); Console.WriteLine(t); } catch { } }
        try { File.AppendAllText(LogPath, t + Environment.NewLine); } catch { }
    }

    // ================================================================
    //  BAIXA do PC: tudo que estiver em /sync/list e nao for igual local
    // ================================================================
    static void Receber()
    {
        Dictionary<string, long> lista = Listar("/sync/list");
        foreach (KeyValuePair<string, long> kv in lista)
        {
            string nome = kv.Key;
            long tam = kv.Value;
            string destino = Path.Combine(PastaReceber, nome);
            // Path.Combine returns the second argument unchanged when it is rooted, so server
            // names must be checked here before anything is written.
            if (!DentroDaPasta(PastaReceber, destino))
            {
                erros++;
                L("ignorado (nome fora da pasta): " + nome);
                continue;
            }
            // Bytes go to the ".parcial" name first, so the real name only ever holds a file whose
            // length matched the listing.
            string parcial = destino + ".parcial";

            long localTam = -1;
            try { if (File.Exists(destino)) localTam = new FileInfo(destino).Length; } catch { }
            // Only the length is compared; a changed file of the same size is not downloaded
            // again. A localTam of -1 (absent or unreadable) never equals a listed size of zero or
            // more.
            if (localTam == tam) continue;                 // ja esta igual

            bool parcialPronto = ExisteParcial(parcial, tam);   // .parcial ja tem o tamanho esperado: so falta mover

            if (localTam >= 0 && localTam != tam)
            {
                L("ATUALIZANDO (PC->VM): " + nome);
                try { File.Delete(destino); } catch { }
                localTam = -1;
            }
            else
                L("RECEBENDO (PC->VM): " + nome);

            if (parcialPronto || BaixarArquivo(nome, parcial, tam))
            {
                try
                {
                    // File.Move in .NET Framework throws if the target exists, so any file at the
                    // final name is removed first.
                    if (File.Exists(destino)) File.Delete(destino);
                    File.Move(parcial, destino);
                    baixados++;
                    L("OK: " + nome + "  (" + Mb(tam) + ")");
                }
                catch (Exception ex) { erros++; L("falha ao finalizar " + nome + ": " + ex.Message); }
            }
            else erros++;
        }
    }

    /// <summary>
    /// Resolves both paths and requires the target to start with the folder plus a separator, so a
    /// listed name such as "..\x" or a rooted path is refused. Any resolution error counts as
    /// outside.
    /// </summary>
    static bool DentroDaPasta(string pasta, string caminho)
    {
        try
        {
            // The trailing separator keeps a sibling such as "input2" from passing as inside
            // "input".
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string alvo = Path.GetFullPath(caminho);
            return alvo.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    static bool ExisteParcial(string parcial, long tam)
    {
        try
        {
            if (!File.Exists(parcial)) return false;
            return new FileInfo(parcial).Length == tam;
        }
        catch { return false; }
    }

    // baixa em stream direto para o arquivo de destino
    static bool BaixarArquivo(string nome, string destino, long tam)
    {
        try
        {
            // The name is escaped as one segment, so a "/" inside it becomes %2F.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Servidor + "/compartilhado/" + Uri.EscapeDataString(nome));
            req.Timeout = 30000; req.ReadWriteTimeout = 120000;
            req.Proxy = null; req.KeepAlive = false; req.AllowAutoRedirect = true;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[1024 * 1024];
                int l; long total = 0;
                while ((l = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, l);
                    total += l;
                    // The tam > 0 guard avoids dividing by zero. Example: 50 MB of 200 MB shows
                    // 25%.
                    if (tam > 0 && !Silencioso)
                        try { Console.Write("\r    " + nome.Substring(0, Math.Min(28, nome.Length)).PadRight(30) + " " + (total * 100 / tam) + "%   "); } catch { }
                }
                fs.Flush();
                // Success needs the byte count to equal the listed size. A size that failed to
                // parse is 0, so only an empty body passes then.
                return total == tam;
            }
        }
        catch (Exception ex) { L("erro baixando " + nome + ": " + ex.Message); return false; }
    }

    // ================================================================
    //  ENVIA pro PC os arquivos da PastaEnviar
    // ================================================================
    static void Enviar()
    {
        // o que o PC ja tem na pasta certa - nao reenvia
        Dictionary<string, long> jaTem = Listar("/sync/inbox");

        string[] locais;
        try { locais = Directory.GetFiles(PastaEnviar); } catch { return; }

        foreach (string caminho in locais)
        {
            string nome = Path.GetFileName(caminho);
            // Partial downloads, ".enviado" markers and dot-files are never uploaded.
            if (nome.EndsWith(".parcial") || nome.EndsWith(".enviado") || nome.StartsWith(".")) continue;

            long tam; DateTime ultimoMod;
            try { FileInfo fi = new FileInfo(caminho); tam = fi.Length; ultimoMod = fi.LastWriteTime; } catch { continue; }
            // Empty files are never sent. This also keeps the percentage below from dividing by
            // zero.
            if (tam == 0) continue;
            // arquivo ainda esta sendo gravado? espera 3s de silencio
            if ((DateTime.Now - ultimoMod).TotalSeconds < 3) continue;

            // A file is skipped only when the inbox lists the same name with the same size.
            long remoto; if (jaTem.TryGetValue(nome, out remoto) && remoto == tam) continue;

            L("ENVIANDO (VM->PC): " + nome + "  (" + Mb(tam) + ")");
            if (SubirArquivo(caminho, nome)) { enviados++; L("OK: " + nome); } else erros++;
        }
    }

    static bool SubirArquivo(string caminho, string nome)
    {
        try
        {
            FileInfo fi = new FileInfo(caminho);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Servidor + "/comfy/upload/" + Uri.EscapeDataString(nome) + "?t=" + Token);
            req.Method = "POST"; req.ContentType = "application/octet-stream";
            req.ContentLength = fi.Length;
            req.Timeout = 60000; req.ReadWriteTimeout = 300000;
            req.Proxy = null; req.KeepAlive = false; req.AllowAutoRedirect = true;
            // The body is sent at once instead of waiting for a 100-Continue reply.
            req.ServicePoint.Expect100Continue = false;
            using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Stream rs = req.GetRequestStream())
            {
                byte[] buf = new byte[1024 * 1024];
                int l; long total = 0;
                while ((l = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    rs.Write(buf, 0, l);
                    total += l;
                    if (!Silencioso)
                        try { Console.Write("\r    " + nome.Substring(0, Math.Min(28, nome.Length)).PadRight(30) + " " + (total * 100 / fi.Length) + "%   "); } catch { }
                }
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return resp.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception ex) { L("erro enviando " + nome + ": " + ex.Message); return false; }
    }

    // ------------------ lista texto: nome <TAB> tamanho ------------------
    static Dictionary<string, long> Listar(string caminho)
    {
        Dictionary<string, long> d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Servidor + caminho + "?t=" + Token);
            req.Timeout = 20000; req.Proxy = null; req.KeepAlive = false; req.AllowAutoRedirect = true;
            // NoCacheNoStore keeps each cycle from reusing an older listing.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(rs, System.Text.Encoding.UTF8))
            {
                string txt = sr.ReadToEnd();
                foreach (string linha in txt.Split('\n'))
                {
                    string l = linha.Trim();
                    if (l.Length == 0) continue;
                    string[] p = l.Split('\t');
                    if (p.Length < 2) continue;
                    // A size that fails to parse is stored as 0.
                    long n = 0; long.TryParse(p[1], out n);
                    // Names arrive escaped. Keys ignore case, and a repeated name keeps the last
                    // line's size.
                    d[Uri.UnescapeDataString(p[0])] = n;
                }
            }
        }
        catch (Exception ex) { erros++; L("aviso: nao listei " + caminho + " (" + ex.Message + ")"); }
        return d;
    }

    static string Mb(long b)
    {
        // Example: 1,572,864 bytes shows "1.5 MB", and 10,240 bytes shows "10 KB".
        if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        if (b >= 1024L * 1024)        return (b / (1024.0 * 1024)).ToString("0.0") + " MB";
        return (b / 1024.0).ToString("0") + " KB";
    }

    // ------------------ .ini ------------------
    static void LerConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                // The first run writes the defaults and returns, so this run uses the built-in
                // values.
                File.WriteAllText(ConfigPath,
                    "# RuntimeSyncHost - configuracao\r\n" +
                    "Servidor=" + Servidor + "\r\n" +
                    "Token=" + Token + "\r\n" +
                    "PastaReceber=" + PastaReceber + "\r\n" +
                    "PastaEnviar=" + PastaEnviar + "\r\n" +
                    "Intervalo=" + Intervalo + "\r\n" +
                    "Enviar=0\r\n" +
                    "Silencioso=0\r\n");
                return;
            }
            foreach (string ln in File.ReadAllLines(ConfigPath))
            {
                string l = ln.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int e = l.IndexOf('=');
                // Lines with no "=" or with an empty key are skipped.
                if (e <= 0) continue;
                string k = l.Substring(0, e).Trim(), v = l.Substring(e + 1).Trim();
                // The trailing "/" is removed because every request path starts with "/".
                if (k.Equals("Servidor", StringComparison.OrdinalIgnoreCase)) Servidor = v.TrimEnd('/');
                else if (k.Equals("Token", StringComparison.OrdinalIgnoreCase)) Token = v;
                else if (k.Equals("PastaReceber", StringComparison.OrdinalIgnoreCase)) PastaReceber = v;
                else if (k.Equals("PastaEnviar", StringComparison.OrdinalIgnoreCase)) PastaEnviar = v;
                else if (k.Equals("Intervalo", StringComparison.OrdinalIgnoreCase)) { int iv; if (int.TryParse(v, out iv) && iv >= 1) Intervalo = iv; }
                else if (k.Equals("Silencioso", StringComparison.OrdinalIgnoreCase)) Silencioso = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
                else if (k.Equals("Enviar", StringComparison.OrdinalIgnoreCase)) EnviarAtivo = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { }
    }
}
