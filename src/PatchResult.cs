namespace GallaLia.Launcher {

    // Ergebnis des Datei-Abgleichs.
    public enum PatchResult { UpToDate = 0, Patched = 1, SelfUpdateStarted = 2, Failed = 3 }

}
