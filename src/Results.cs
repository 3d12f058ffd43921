// Déclarations seules : le contenu vient avec son propre ticket.
static class Results
{
    public static void Backfill() { }
    public static void ResolveLater(string gameId) { }
}
