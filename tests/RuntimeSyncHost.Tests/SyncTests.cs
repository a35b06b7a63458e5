using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Runs the built RuntimeSyncHost.dll as its own process, as a user does.
public class SyncTests : IDisposable
{
    readonly string raiz = Path.Combine(Path.GetTempPath(), "rsh-" + Guid.NewGuid().ToString("N"));
    readonly List<int> ids = new List<int>();
    string App => Path.Combine(raiz, "app");
    string Log => Path.Combine(App, "RuntimeSyncHost.log");

    public SyncTests()
    {
        foreach (string d in new[] { App }) Directory.CreateDirectory(d);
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
        Dictionary<string, string> chaves = File.ReadAllLines(ini).Where(l => l.Contains('='))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        Assert.Equal(new[] { "Servidor", "Token", "PastaReceber", "PastaEnviar", "Intervalo", "Enviar", "Silencioso" }, chaves.Keys);
        Assert.Equal("https://files.example", chaves["Servidor"]);
        Assert.Equal("YOUR_TOKEN_HERE", chaves["Token"]);
        Assert.NotEmpty(chaves["PastaReceber"]);
        Assert.NotEmpty(chaves["PastaEnviar"]);
        Assert.Equal("3", chaves["Intervalo"]);
        Assert.Equal("0", chaves["Enviar"]);
        Assert.Equal("0", chaves["Silencioso"]);
    }

    // ------------------ ajudantes ------------------
    string LerLog()
    {
        try { return File.ReadAllText(Log); } catch (IOException) { return ""; }
    }

    void Iniciar(string pasta, string dll, params string[] args)
    {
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
        return condicao();
    }
}
