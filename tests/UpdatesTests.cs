using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

public class UpdatesTests
{
    /// <summary>
    /// Compare and the latest field are private statics, so reflection needs these flags to reach
    /// them.
    /// </summary>
    const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public void VersionsCompareNumerically()
    {
        // Wraps the private Compare in a delegate; Invoke returns the int boxed as object, hence
        // the cast.
        Func<string, string, int> cmp = (a, b) => (int)typeof(Updates).GetMethod("Compare", Priv).Invoke(null, new object[] { a, b });
        Assert.True(cmp("1.10.0", "1.9.9") > 0);
        Assert.True(cmp("1.5.9", "1.6.0") < 0);
        Assert.Equal(0, cmp("1.6", "1.6.0"));
        // A fourth component is not counted, so these compare equal.
        Assert.Equal(0, cmp("1.6.0.9", "1.6.0"));
        // A non-numeric part counts as zero.
        Assert.Equal(0, cmp("1.x.0", "1.0"));
        Assert.Equal(0, cmp(null, "0.0.0"));
    }

    // le fichier annoncé doit venir en https du site de version.json
    [Fact]
    public void DownloadOnlyFromTheUpdateSite()
    {
        // A fresh temporary directory per run keeps the "maj" check below independent of earlier
        // runs.
        Program.LocalDir = Path.Combine(Path.GetTempPath(), "riftplay-maj-" + Guid.NewGuid().ToString("N"));
        Program.Rec = new Recorder();
        var latest = typeof(Updates).GetField("latest", Priv);
        // With latest cleared, Apply must report that no update is available.
        latest.SetValue(null, null);
        Assert.Equal("Pas de mise à jour disponible.", JsonHelper.Str(Updates.Apply(), "error"));
        // Covers another host, plain http, and a scheme-relative address; each must be refused.
        foreach (string url in new[] { "https://autre.example/Riftplay.exe", "http://updates.example/Riftplay.exe", "//autre.example/x.exe" })
        {
            latest.SetValue(null, JsonHelper.New("version", "9.0.0", "url", url, "sha256", "00"));
            var r = Updates.Apply();
            Assert.Equal("Mise à jour impossible : adresse de téléchargement refusée.", JsonHelper.Str(r, "error"));
            // A refusal also leaves Status reporting the error state.
            Assert.Equal("erreur", JsonHelper.Str(Updates.Status(), "state"));
        }
        // Shows nothing was staged on disk for any refused address.
        Assert.False(Directory.Exists(Path.Combine(Program.LocalDir, "maj")));
        Directory.Delete(Program.LocalDir, true);
    }
}
