using System;

// Un travail de clip (ou de montage, voir EditJob) suivi par l'interface. Ses champs sont
// lus et écrits sous Clips.Lock ; l'état reste « encodage » jusqu'à « ok » ou « erreur ».
class ClipJob
{
    public string Id, GameId, Label, Error, OutPath;
    public string State = "encodage";
    public double Duration, Progress;
    public int Index = -1;
    public readonly DateTime CreatedAt = DateTime.UtcNow;
}
