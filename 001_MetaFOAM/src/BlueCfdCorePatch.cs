/*
 * Reads the solver core's boundBox.C source and sorts it by plain substring search into one of
 * four states, never writing to the file; Describe turns each state into a message for the user,
 * and SourcePath finds the file under BlueCfdConfig.CoreDir.
 */
using System;
using System.IO;

namespace MetaFOAM;

/// <summary>
/// Read-only detection of the GalreDor#686 core patch in
/// <c>boundBox.C</c>. Does NOT modify the file.
/// </summary>
public static class BlueCfdCorePatch
{
    /// <summary>The two upstream static-initializer lines and their patched
    /// replacements.</summary>
    public const string UnpatchedGreatBoxLine =
        "const Foam::boundBox Foam::boundBox::greatBox(vector::min, vector::max);";
    public const string UnpatchedInvertedBoxLine =
        "const Foam::boundBox Foam::boundBox::invertedBox(vector::max, vector::min);";
    /// <summary>
    /// GetState never compares these full patched lines; it only searches for PatchedMarker, which
    /// both of them contain.
    /// </summary>
    public const string PatchedGreatBoxLine =
        "const Foam::boundBox Foam::boundBox::greatBox(Foam::vector(-Foam::vGreat"
        + ", -Foam::vGreat, -Foam::vGreat), Foam::vector(Foam::vGreat, Foam::vGreat"
        + ", Foam::vGreat)); // GalreDor-Dev/GalreDor#686 static-init-order fix";
    public const string PatchedInvertedBoxLine =
        "const Foam::boundBox Foam::boundBox::invertedBox(Foam::vector(Foam::vGreat"
        + ", Foam::vGreat, Foam::vGreat), Foam::vector(-Foam::vGreat, -Foam::vGreat"
        + ", -Foam::vGreat)); // GalreDor-Dev/GalreDor#686 static-init-order fix";

    /// <summary>Substring present in both patched lines — the
    /// idempotency marker (cheap to find without retyping the whole block).</summary>
    public const string PatchedMarker = "Foam::vector(-Foam::vGreat";

    public const string SourceRelativePath =
        "OpenFOAM-12/src/OpenFOAM/meshes/boundBox/boundBox.C";

    /// <summary>
    /// Builds the same relative path as SourceRelativePath from separate segments, so Path.Combine
    /// uses the platform's directory separator.
    /// </summary>
    public static string SourcePath => Path.Combine(
        BlueCfdConfig.CoreDir, "OpenFOAM-12", "src", "OpenFOAM", "meshes",
        "boundBox", "boundBox.C");

    public static State GetState() => GetState(SourcePath);

    /// <summary>
    /// The marker is tested before the unpatched line, so a file containing both reports Applied;
    /// only the invertedBox line is checked for the unpatched case, and a file with neither string
    /// reports Unrecognized.
    /// </summary>
    public static State GetState(string boundBoxSourcePath)
    {
        if (!File.Exists(boundBoxSourcePath)) return State.SourceMissing;
        string text;
        // A read that fails with IOException, such as a file locked by another process, also
        // counts as SourceMissing; other exception types reach the caller.
        try { text = File.ReadAllText(boundBoxSourcePath); }
        catch (IOException) { return State.SourceMissing; }
        if (text.Contains(PatchedMarker)) return State.Applied;
        if (text.Contains(UnpatchedInvertedBoxLine)) return State.Unpatched;
        return State.Unrecognized;
    }

    /// <summary>User-facing sentence for a state.</summary>
    public static string Describe(State state) => state switch
    {
        State.Applied => "Core boundBox fix applied (findCell octree healthy).",
        State.Unpatched =>
            "Core boundBox fix NOT applied — UMF campus runs (calcLAI) will stall; "
            + "run Install/Reinstall UMF to patch and rebuild the core "
            + "(see GalreDor-Dev/GalreDor#686). Wind-only workflows are unaffected.",
        State.Unrecognized =>
            "Core boundBox.C differs from the known blueCFD-Core 2024-1 layout "
            + "(possibly fixed upstream) — GalreDor core patch not applicable.",
        _ => "Core boundBox.C not found — blueCFD-Core sources incomplete?",
    };

    /// <summary>
    /// Describe gives SourceMissing, and any value outside the other three, the source-not-found
    /// message.
    /// </summary>
    public enum State
    {
        /// <summary>boundBox.C missing — core sources not installed yet.</summary>
        SourceMissing,
        /// <summary>Upstream blueCFD-Core — campus runs would stall in findCell.</summary>
        Unpatched,
        /// <summary>Patched in place (idempotent marker found).</summary>
        Applied,
        /// <summary>File exists but is not the known pre-patch layout (upgrade
        /// or unknown distribution) — no verdict, no patch.</summary>
        Unrecognized,
    }
}
