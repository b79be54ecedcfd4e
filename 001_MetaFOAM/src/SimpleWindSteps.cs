namespace MetaFOAM;

/// <summary>
/// Pure command-list builders for an OpenFOAM 12 steady-state SIMPLE wind case: the
/// castellated-hex-mesh generation sequence (blockMesh -> snappyHexMesh [-> topoSet] ->
/// checkMesh), the pre-solve steps that turn an uploaded mesh into a runnable
/// <c>constant/polyMesh</c>, and the solve sequence. Independent of any particular engine
/// so WSL / Basic can share a single source of truth for what each step is.
/// </summary>
public static class SimpleWindSteps
{
    public const string SolverCommand = "foamRun -solver incompressibleFluid";

    /// <summary>
    /// OpenMPI-only run flags, placed right after <c>mpirun</c>. <c>--oversubscribe</c> lets np
    /// exceed the machine's core count, <c>--bind-to core:overload-allowed</c> keeps ranks bound
    /// to cores even when oversubscribed, and <c>--mca rtc ^hwloc</c> disables the hwloc
    /// run-time control component.
    /// </summary>
    public const string OpenMpiOnlyFlags = "--oversubscribe --bind-to core:overload-allowed --mca rtc ^hwloc";

    /// <summary>
    /// Builds an <c>mpirun -np N</c> (or <c>mpiexec -np N</c>) command prefix, adding the
    /// OpenMPI-only run flags only when the launcher is <c>mpirun</c> — other launchers
    /// may not understand them.
    /// </summary>
    public static string Mpi(string launcher, int np)
    {
        return launcher == "mpirun"
            ? $"{launcher} {OpenMpiOnlyFlags} -np {np}"
            : $"{launcher} -np {np}";
    }

    /// <summary>
    /// blockMesh, then surface feature extraction, then either snappyHexMesh directly (serial)
    /// or the decomposePar -> parallel snappyHexMesh -overwrite -> reconstructPar -constant ->
    /// rm -rf processor* cycle (parallel). Then renumberMesh, then checkMesh so the user can see
    /// the mesh quality. topoSet is only included when <paramref name="includeTopoSet"/> is true.
    /// </summary>
    public static IReadOnlyList<OpenFoamStep> GetMeshingSteps(int numberOfCpus, bool parallel, bool includeTopoSet = false, string mpiLauncher = "mpirun")
    {
        var steps = new List<OpenFoamStep>
        {
            new(1, "01_blockMesh", "01_blockMesh.txt",
                new[] { "blockMesh 2>&1 | tee 01_blockMesh.txt" }),
            new(2, "02_surfaceFeatures", "02_surfaceFeatures.txt",
                new[] { "surfaceFeatures 2>&1 | tee 02_surfaceFeatures.txt" }),
        };

        if (parallel)
        {
            steps.Add(new OpenFoamStep(3, "03_snappyHexMesh", "03_snappyHexMesh.txt", new[]
            {
                "decomposePar -force 2>&1 | tee 03_snappyHexMesh.txt",
                Mpi(mpiLauncher, numberOfCpus) + " snappyHexMesh -overwrite -parallel 2>&1 | tee -a 03_snappyHexMesh.txt",
                "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 03_snappyHexMesh.txt",
                "rm -rf processor*",
            }));
        }
        else
        {
            steps.Add(new OpenFoamStep(3, "03_snappyHexMesh", "03_snappyHexMesh.txt",
                new[] { "snappyHexMesh -overwrite 2>&1 | tee 03_snappyHexMesh.txt" }));
        }

        steps.Add(new OpenFoamStep(4, "04_renumberMesh", "04_renumberMesh.txt",
            new[] { "renumberMesh -overwrite -constant 2>&1 | tee 04_renumberMesh.txt" }));

        if (includeTopoSet)
        {
            steps.Add(new OpenFoamStep(5, "05_topoSet", "05_topoSet.txt",
                new[] { "topoSet 2>&1 | tee 05_topoSet.txt" }));
        }

        steps.Add(new OpenFoamStep(6, "06_checkMesh", "06_checkMesh.txt",
            new[] { "checkMesh 2>&1 | tee 06_checkMesh.txt" }));

        return steps;
    }

    /// <summary>
    /// Makes the mesh folder's <c>constant/polyMesh</c> available to the case without copying it.
    /// In <see cref="PolyMeshProvisionMode.Copy"/> mode a Windows directory junction replaces any
    /// existing <c>constant\polyMesh</c>; otherwise, unless a boundary file is already present,
    /// <c>constant/polyMesh</c> is replaced by a symlink to the mesh folder's polyMesh.
    /// </summary>
    public static IReadOnlyList<string> GetPolyMeshProvisionCommands(PolyMeshProvisionMode mode, string meshFolder = "mesh")
    {
        if (mode == PolyMeshProvisionMode.Copy)
        {
            return new[]
            {
                "if exist constant\\polyMesh rmdir /s /q constant\\polyMesh",
                $"mklink /J constant\\polyMesh ..\\{meshFolder}\\constant\\polyMesh >nul",
            };
        }
        return new[]
        {
            $"if [ -e constant/polyMesh/boundary ] || [ -e constant/polyMesh/boundary.gz ]; then true; else if [ -L constant/polyMesh ]; then rm -f constant/polyMesh; else rm -rf constant/polyMesh; fi; ln -sfn ../../{meshFolder}/constant/polyMesh constant/polyMesh; fi",
        };
    }

    /// <summary>
    /// Turbulence fields whose convection schemes and relaxation factors are switched during
    /// the warmup and restored afterwards.
    /// </summary>
    private static readonly string[] TurbFields = { "k", "epsilon", "omega" };

    /// <summary>
    /// Warmup settings for <see cref="GetSimulationSteps"/>: a short pass with first-order
    /// bounded upwind schemes and lowered relaxation factors, followed by restore commands that
    /// put back the full end time, write interval, target schemes and relaxation factors
    /// (and optionally the non-orthogonal corrector count) before the full solve.
    /// </summary>
    public sealed record WindWarmup(
        int Iterations,
        string FullEndTime,
        string FullWriteInterval,
        string TargetDivU,
        string TargetDivTurbulence,
        string TargetMomentumRelax,
        string TargetTurbulenceRelax,
        int TargetNonOrthogonalCorrectors = -1);

    /// <summary>
    /// Provisions the mesh, resets the case to time 0 on a fresh start (removing every numeric
    /// time directory except 0), removes potentialFoam's phi fields and resets stopAt, then
    /// builds the solve step: optional potentialFoam initialisation, optional warmup with its
    /// restore commands, and the full foamRun, decomposed and reconstructed when parallel.
    /// </summary>
    public static IReadOnlyList<OpenFoamStep> GetSimulationSteps(
        int numberOfCpus,
        bool parallel,
        PolyMeshProvisionMode provisionMode,
        string mpiLauncher = "mpirun",
        string meshFolder = "mesh",
        bool potentialFoam = false,
        WindWarmup? warmup = null,
        bool freshStart = true)
    {
        string removeTimeDirectories = provisionMode == PolyMeshProvisionMode.Copy
            ? "for /d %%d in (*) do @echo %%d| findstr /r \"^[0-9]\" >nul && if not \"%%d\"==\"0\" rmdir /s /q \"%%d\""
            : "for d in [0-9]*; do if [ -d \"$d\" ] && [ \"$d\" != \"0\" ]; then rm -rf \"$d\"; fi; done";
        string removePhiFields = provisionMode == PolyMeshProvisionMode.Copy
            ? "del /q 0\\phi 0\\Phi 2>nul & rem"
            : "rm -f 0/phi 0/Phi";

        var cleanupCommands = new List<string>(GetPolyMeshProvisionCommands(provisionMode, meshFolder));
        if (freshStart)
        {
            // A resumed run keeps the previous time directories so it can continue from them.
            cleanupCommands.Add(removeTimeDirectories);
        }
        cleanupCommands.Add(removePhiFields);
        // Makes sure the run stops at endTime rather than at a stopAt value left by an earlier run.
        cleanupCommands.Add("foamDictionary system/controlDict -entry stopAt -set endTime 2>&1 | tee run_00c_resetStop.txt");

        var steps = new List<OpenFoamStep>
        {
            new(0, "00_polyMesh", "00_polyMesh.txt", cleanupCommands),
        };
        string potentialCommand = "potentialFoam -initialiseUBCs 2>&1 | tee -a run_00b_potentialFoam.txt";

        bool doPotentialFoam = potentialFoam && freshStart;
        bool doWarmup = warmup is { Iterations: > 0 };

        if (parallel)
        {
            var parallelCommands = new List<string>();
            if (doPotentialFoam)
            {
                parallelCommands.Add(potentialCommand);
            }
            // A resumed run only decomposes the latest time directory.
            parallelCommands.Add("decomposePar -force" + (freshStart ? "" : " -latestTime") + " 2>&1 | tee -a run_00_decomposePar.txt");
            if (doWarmup)
            {
                parallelCommands.AddRange(WarmupOverrideCommands(warmup!));
                parallelCommands.Add(Mpi(mpiLauncher, numberOfCpus) + $" {SolverCommand} -parallel 2>&1 | tee -a run_01a_warmup.txt");
                parallelCommands.AddRange(WarmupRestoreCommands(warmup!));
            }
            parallelCommands.Add(Mpi(mpiLauncher, numberOfCpus) + $" {SolverCommand} -parallel 2>&1 | tee -a run_01_foamRun.txt");
            parallelCommands.Add("reconstructPar -latestTime 2>&1 | tee -a run_02_reconstructPar.txt");
            parallelCommands.Add("rm -rf processor*");
            steps.Add(new OpenFoamStep(1, "01_foamRun", "run_01_foamRun.txt", parallelCommands));
        }
        else
        {
            var serialCommands = new List<string>();
            if (doPotentialFoam)
            {
                serialCommands.Add(potentialCommand);
            }
            if (doWarmup)
            {
                serialCommands.AddRange(WarmupOverrideCommands(warmup!));
                serialCommands.Add($"{SolverCommand} 2>&1 | tee -a run_01a_warmup.txt");
                serialCommands.AddRange(WarmupRestoreCommands(warmup!));
            }
            serialCommands.Add($"{SolverCommand} 2>&1 | tee -a run_01_foamRun.txt");
            steps.Add(new OpenFoamStep(1, "01_foamRun", "run_01_foamRun.txt", serialCommands));
        }

        return steps;
    }

    private static IEnumerable<string> WarmupOverrideCommands(WindWarmup w)
    {
        // The warmup run stops after its own iteration count and writes its result then.
        yield return "foamDictionary system/controlDict -entry startFrom -set latestTime 2>&1 | tee -a run_01a_warmup.txt";
        yield return $"foamDictionary system/controlDict -entry endTime -set {w.Iterations} 2>&1 | tee -a run_01a_warmup.txt";
        yield return $"foamDictionary system/controlDict -entry writeInterval -set {w.Iterations} 2>&1 | tee -a run_01a_warmup.txt";
        // "bounded Gauss upwind" is the robust but diffusive first-order convection scheme.
        yield return "foamDictionary system/fvSchemes -entry \"divSchemes/div(phi,U)\" -set \"bounded Gauss upwind\" 2>&1 | tee -a run_01a_warmup.txt";
        foreach (var field in TurbFields)
        {
            yield return $"foamDictionary system/fvSchemes -entry \"divSchemes/div(phi,{field})\" -set \"bounded Gauss upwind\" 2>&1 | tee -a run_01a_warmup.txt";
        }
        yield return "foamDictionary system/fvSolution -entry \"relaxationFactors/equations/U\" -set 0.5 2>&1 | tee -a run_01a_warmup.txt";
        foreach (var field in TurbFields)
        {
            yield return $"foamDictionary system/fvSolution -entry \"relaxationFactors/equations/{field}\" -set 0.2 2>&1 | tee -a run_01a_warmup.txt";
        }
    }

    private static IEnumerable<string> WarmupRestoreCommands(WindWarmup w)
    {
        yield return $"foamDictionary system/controlDict -entry endTime -set {w.FullEndTime} 2>&1 | tee -a run_01c_restore.txt";
        yield return $"foamDictionary system/controlDict -entry writeInterval -set {w.FullWriteInterval} 2>&1 | tee -a run_01c_restore.txt";
        yield return $"foamDictionary system/fvSchemes -entry \"divSchemes/div(phi,U)\" -set \"{w.TargetDivU}\" 2>&1 | tee -a run_01c_restore.txt";
        foreach (var field in TurbFields)
        {
            yield return $"foamDictionary system/fvSchemes -entry \"divSchemes/div(phi,{field})\" -set \"{w.TargetDivTurbulence}\" 2>&1 | tee -a run_01c_restore.txt";
        }
        yield return $"foamDictionary system/fvSolution -entry \"relaxationFactors/equations/U\" -set {w.TargetMomentumRelax} 2>&1 | tee -a run_01c_restore.txt";
        foreach (var field in TurbFields)
        {
            yield return $"foamDictionary system/fvSolution -entry \"relaxationFactors/equations/{field}\" -set {w.TargetTurbulenceRelax} 2>&1 | tee -a run_01c_restore.txt";
        }
        // A negative value (the default) leaves nNonOrthogonalCorrectors untouched.
        if (w.TargetNonOrthogonalCorrectors >= 0)
        {
            yield return $"foamDictionary system/fvSolution -entry \"SIMPLE/nNonOrthogonalCorrectors\" -set {w.TargetNonOrthogonalCorrectors} 2>&1 | tee -a run_01c_restore.txt";
        }
    }
}
