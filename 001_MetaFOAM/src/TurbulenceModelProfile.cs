/*
 * Turns a turbulence model name into a profile that names the second turbulence field, its
 * lower-limit key and the residual-field list, all derived from the single IsKOmega flag.
 */
namespace MetaFOAM
{
    public sealed class TurbulenceModelProfile
    {
        //--- Maps a turbulence model name to its turbulence fields
        //--- (k-ε family uses epsilon; SST kOmega uses omega).
        public static readonly string[] Models = new[] { "realizableKE", "kEpsilon", "RNGkEpsilon", "kOmegaSST" };

        public string Model { get; private init; } = null!;
        public string Label { get; private init; } = null!;
        public bool IsKOmega { get; private init; }
        public string SecondField => IsKOmega ? "omega" : "epsilon";
        public string StabilizationMinKey => IsKOmega ? "omegaMin" : "epsilonMin";
        public string ResidualFields => IsKOmega ? "(p U k omega)" : "(p U k epsilon)";

        /// <summary>
        /// Matching is exact and case-sensitive. Any name not listed, including null (matched by
        /// the discard), falls back to the realizable k-ε profile, so this method never throws.
        /// </summary>
        public static TurbulenceModelProfile For(string model) => model switch
        {
            "kOmegaSST" => new TurbulenceModelProfile { Model = "kOmegaSST", Label = "SST k-ω", IsKOmega = true },
            "kEpsilon" => new TurbulenceModelProfile { Model = "kEpsilon", Label = "Standard k-ε", IsKOmega = false },
            "RNGkEpsilon" => new TurbulenceModelProfile { Model = "RNGkEpsilon", Label = "RNG k-ε", IsKOmega = false },
            _ => new TurbulenceModelProfile { Model = "realizableKE", Label = "Realizable k-ε", IsKOmega = false }
        };
    }
}
