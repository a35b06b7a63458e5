using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built RuntimeSyncHost.dll as its own process, as a user does, against the stand-in PC
// server (stubs/ServidorPC), also as its own process.
public class SyncTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder tree under the temp folder, so tests never see each other's
    /// files.
    /// </summary>
    readonly string raiz = Path.Combine(Path.GetTempPath(), "rsh-" + Guid.NewGuid().ToString("N"));
    const string Token = "segredo";   // the stand-in's token
    readonly List<int> ids = new List<int>();
    string App => Path.Combine(raiz, "app");
    string Log => Path.Combine(App, "RuntimeSyncHost.log");
    string Compartilhado => Path.Combine(raiz, "pc", "compartilhado");
    string Inbox => Path.Combine(raiz, "pc", "inbox");
    string Receber => Path.Combine(raiz, "vm", "receber");
    string EnviarDir => Path.Combine(raiz, "vm", "enviar");

    public SyncTests()
    {
        foreach (string d in new[] { App, Compartilhado, Inbox, Receber, EnviarDir }) Directory.CreateDirectory(d);
        // The program runs from this copy, so its ini and log are written in App and not in the
        // build output. The runtimeconfig file is copied too because `dotnet` needs it to start
        // the dll.
        foreach (string f in new[] { "RuntimeSyncHost.dll", "RuntimeSyncHost.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(App, f));
    }

    public void Dispose()
    {
        try { Directory.Delete(raiz, true); } catch { }
    }

    [Fact]
    public void PrimeiraExecucaoGravaIniPadraoELogIniciado()
    {
        string ini = Path.Combine(App, "RuntimeSyncHost.ini");
        try
        {
            Iniciar(App, "RuntimeSyncHost.dll");
            Assert.True(Esperar(() => File.Exists(ini) && LerLog().Split('\n').Any(l => l.TrimEnd().EndsWith("iniciado."))), "sem ini ou sem 'iniciado.' no log");
        }
        finally { Encerrar(); }
        // Each line is split at its first '=', so a value that contains '=' stays whole. A
        // duplicated key makes ToDictionary throw.
        Dictionary<string, string> chaves = File.ReadAllLines(ini).Where(l => l.Contains('='))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        // This compares the keys as a sequence, so it also checks their order in the file.
        Assert.Equal(new[] { "Servidor", "Token", "PastaReceber", "PastaEnviar", "Intervalo", "Enviar", "Silencioso" }, chaves.Keys);
        Assert.Equal("https://files.example", chaves["Servidor"]);
        Assert.Equal("YOUR_TOKEN_HERE", chaves["Token"]);
        Assert.NotEmpty(chaves["PastaReceber"]);
        Assert.NotEmpty(chaves["PastaEnviar"]);
        Assert.Equal("3", chaves["Intervalo"]);
        Assert.Equal("0", chaves["Enviar"]);
        Assert.Equal("0", chaves["Silencioso"]);
    }

    [Fact]
    public void RecebeNovosEAlteradosSoPeloTamanho()
    {
        // This gives 3,145,851 bytes, more than 3 MiB and not a round size. The fixed seed makes
        // the content the same on every run.
        byte[] grande = new byte[3 * 1024 * 1024 + 123];
        new Random(7).NextBytes(grande);
        File.WriteAllBytes(Path.Combine(Compartilhado, "grande.bin"), grande);
        File.WriteAllText(Path.Combine(Compartilhado, "com espaco.txt"), "ola");
        File.WriteAllText(Path.Combine(Compartilhado, "mesmo.txt"), "AAAA");
        File.WriteAllText(Path.Combine(Compartilhado, "muda.txt"), "conteudo novo");
        // The local file has the same 4-byte length as the PC file but different content. It must
        // stay "BBBB", which proves only the size is compared.
        File.WriteAllText(Path.Combine(Receber, "mesmo.txt"), "BBBB");
        File.WriteAllText(Path.Combine(Receber, "muda.txt"), "velho");
        // .parcial files left by an earlier cycle: one at the listed size (final move failed), one longer
        File.WriteAllText(Path.Combine(Compartilhado, "sobra.txt"), "completo");
        File.WriteAllText(Path.Combine(Receber, "sobra.txt.parcial"), "completo");
        File.WriteAllText(Path.Combine(Compartilhado, "longa.txt"), "curto");
        File.WriteAllText(Path.Combine(Receber, "longa.txt.parcial"), "corpo mais longo");
        Antigo(Path.Combine(EnviarDir, "local.txt"), "nao enviar");
        try
        {
            Ini(Servidor(), Token, enviar: false);
            Assert.True(Esperar(() => new[] { "grande.bin", "com espaco.txt", "muda.txt", "sobra.txt", "longa.txt" }.All(Igual)), "downloads nao chegaram:\n" + LerLog());
            // With Intervalo=1, waiting 2500 ms allows about two more cycles. A file fetched
            // again, or a leftover .parcial, would show up here.
            Thread.Sleep(2500); // mais dois ciclos
        }
        finally { Encerrar(); }
        Assert.Equal("BBBB", File.ReadAllText(Path.Combine(Receber, "mesmo.txt")));
        Assert.Contains("ATUALIZANDO (PC->VM): muda.txt", LerLog());
        Assert.Empty(Directory.GetFiles(Receber, "*.parcial"));
        // Enviar=0 is set, so local.txt must not reach the inbox.
        Assert.Empty(Directory.GetFiles(Inbox));
    }

    [Fact]
    public void EnviaSoOQueAInboxNaoTemNoTamanho()
    {
        Antigo(Path.Combine(EnviarDir, "envio.bin"), "dados para o PC");
        Antigo(Path.Combine(EnviarDir, "vazio.txt"), "");
        Antigo(Path.Combine(EnviarDir, "x.parcial"), "meio");
        Antigo(Path.Combine(EnviarDir, ".oculto"), "oculto");
        Antigo(Path.Combine(EnviarDir, "igual.txt"), "1234");
        // Same 4-byte size as the local igual.txt, so the inbox copy must keep "abcd".
        File.WriteAllText(Path.Combine(Inbox, "igual.txt"), "abcd");
        try
        {
            Ini(Servidor(), Token, enviar: true);
            Assert.True(Esperar(() => LerLog().Contains("OK: envio.bin")), "envio nao terminou:\n" + LerLog());
            Thread.Sleep(2500); // mais dois ciclos
        }
        finally { Encerrar(); }
        // Ordinal sorting makes the check independent of the order GetFiles returns. Empty,
        // .parcial and dot-prefixed files must not appear.
        Assert.Equal(new[] { "envio.bin", "igual.txt" }, Directory.GetFiles(Inbox).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Path.Combine(EnviarDir, "envio.bin")), File.ReadAllBytes(Path.Combine(Inbox, "envio.bin")));
        Assert.Equal("abcd", File.ReadAllText(Path.Combine(Inbox, "igual.txt")));
    }

    [Fact]
    public void TokenErradoERecusadoEOCicloContinua()
    {
        File.WriteAllText(Path.Combine(Compartilhado, "a.txt"), "conteudo");
        try
        {
            Ini(Servidor(), "errado", enviar: false);
            // Two warnings show that the cycle runs again after the list was refused.
            Assert.True(Esperar(() => LerLog().Split('\n').Count(l => l.Contains("aviso: nao listei /sync/list")) >= 2), "sem dois avisos:\n" + LerLog());
        }
        finally { Encerrar(); }
        Assert.Contains("403", LerLog());
        Assert.Empty(Directory.GetFiles(Receber));
    }

    // ------------------ ajudantes ------------------
    bool Igual(string nome)
    {
        string local = Path.Combine(Receber, nome);
        // The program may still be writing or moving the file, so an IOException counts as not yet
        // equal.
        try { return File.Exists(local) && File.ReadAllBytes(local).SequenceEqual(File.ReadAllBytes(Path.Combine(Compartilhado, nome))); }
        catch (IOException) { return false; }
    }

    static void Antigo(string caminho, string texto)
    {
        File.WriteAllText(caminho, texto);
        File.SetLastWriteTime(caminho, DateTime.Now.AddMinutes(-1));
    }

    string LerLog()
    {
        // A missing or locked log counts as empty. FileNotFoundException is an IOException.
        try { return File.ReadAllText(Log); } catch (IOException) { return ""; }
    }

    // Starts the stand-in on a free port and waits until it accepts connections.
    int Servidor()
    {
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Iniciar(AppContext.BaseDirectory, "ServidorPC.dll", porta.ToString(), Compartilhado, Inbox, Token);
        Assert.True(Esperar(() => { try { using (new TcpClient("127.0.0.1", porta)) return true; } catch (SocketException) { return false; } }), "ServidorPC nao abriu a porta");
        return porta;
    }

    // Writes the ini beside the copied program and starts it.
    void Ini(int porta, string token, bool enviar)
    {
        File.WriteAllText(Path.Combine(App, "RuntimeSyncHost.ini"),
            "Servidor=http://127.0.0.1:" + porta + "/\nToken=" + token + "\nPastaReceber=" + Receber + "\nPastaEnviar=" + EnviarDir +
            "\nIntervalo=1\nEnviar=" + (enviar ? "1" : "0") + "\nSilencioso=0\n");
        Iniciar(App, "RuntimeSyncHost.dll");
    }

    void Iniciar(string pasta, string dll, params string[] args)
    {
        // Output is redirected and read in the background so the child never blocks on a full
        // pipe.
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(pasta, dll));
        foreach (string a in args) psi.ArgumentList.Add(a);
        Process p = Process.Start(psi);
        ids.Add(p.Id);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    void Encerrar()
    {
        foreach (int id in ids)
            try { using (Process p = Process.GetProcessById(id)) { p.Kill(true); p.WaitForExit(5000); } } catch (ArgumentException) { } catch (InvalidOperationException) { }
        ids.Clear();
    }

    static bool Esperar(Func<bool> condicao, int segundos = 30)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < segundos)
        {
            if (condicao()) return true;
            Thread.Sleep(100);
        }
        // One last check after the timeout, so a condition met during the final sleep still
        // passes.
        return condicao();
    }
}
