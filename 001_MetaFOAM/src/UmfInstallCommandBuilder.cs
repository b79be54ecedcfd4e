/*
 * Builds shell text that installs OpenFOAM 12 in WSL and that fetches and compiles the pinned UMF
 * sources, either in WSL or in a blueCFD MSYS shell. Repository locations, branches, commits and
 * paths all come from UmfInstallConfig and BlueCfdConfig. The WSL commands are single lines joined
 * with &&, so the first failing step stops everything after it. The blueCFD install script instead
 * keeps a status variable: each stage runs only while status is 0, and the script exits with that
 * status.
 */
namespace MetaFOAM
{
    public static class UmfInstallCommandBuilder
    {
        /// <summary>
        /// Stops with exit code 1 after a 10-second pause if the OpenFOAM 12 bashrc is missing.
        /// Otherwise it sources that bashrc, deletes any earlier clone in $HOME, clones the
        /// configured branch, checks out UmfCommit and runs Allwmake. The final 60-second pause
        /// runs only if every step succeeded.
        /// </summary>
        public static string BuildWslInstallCommand()
        {
            return $"if [ ! -f /opt/openfoam12/etc/bashrc ]; then echo 'ERROR: OpenFOAM 12 not found at /opt/openfoam12.' && echo 'Please install OpenFOAM 12 first using the Install Engine component.' && echo 'Closing in 10 seconds...' && sleep 10 && exit 1; fi && source /opt/openfoam12/etc/bashrc && cd $HOME && rm -rf {UmfInstallConfig.WslUmfRepoDir} && git clone --branch {UmfInstallConfig.WslUmfGitRef} --single-branch {UmfInstallConfig.WslUmfRepoUrl} {UmfInstallConfig.WslUmfRepoDir} && cd {UmfInstallConfig.WslUmfRepoDir} && git checkout {UmfInstallConfig.UmfCommit} && ./Allwmake && echo 'SUCCESS: UMF compiled successfully.' && echo 'Closing in 60 seconds...' && sleep 60";
        }

        /// <summary>
        /// closeDelaySeconds is inserted without any checks into the echo text and the sleep
        /// command. The script always ends with "exit $status", so callers can read the result from
        /// the exit code even after the pause.
        /// </summary>
        public static string BuildBlueCfdInstallScript(int closeDelaySeconds = 60)
        {
            var compileCommand = BuildBlueCfdCompileCommandSequence();
            // Single-quoted so that installation paths containing spaces reach the shell as one
            // word.
            var coreDirMsys = ShellQuote(BlueCfdConfig.CoreDirMsys);
            var coreDirWin = ShellQuote(BlueCfdConfig.CoreDirWin);
            // If FOAM_INST_DIR contains a space, a space-free /opt alias is mounted and used in
            // its place, because wmake can't build from such a path. Next the script checks for
            // and sources pre-bashrc-mingw_w64.sh, then points the user app and lib directories
            // under ofuser-of12. When wmkdep isn't executable for the current WM_ARCH+WM_COMPILER,
            // it takes the first shipped platform directory that has an executable wmkdep, a name
            // containing "Gcc" and a matching rules directory, and rewrites every path that uses
            // the old name. For base "mingw_w64Gcc112", want is "mingw_w64", wantComp is "Gcc112"
            // and rulesBase is "mingw_w64Gcc". This platform step checks WM_PROJECT_DIR only, not
            // status.
            return
                 $"status=0\n"
                + $"export FOAM_INST_DIR={coreDirMsys}\n"
                + "case \"$FOAM_INST_DIR\" in *' '*)\n"
                + "  echo 'NOTE: the blueCFD path contains spaces; mounting a space-free alias for wmake.'\n"
                + "  mkdir -p /opt/galredor_bluecfd\n"
                + $"  if mount -f {coreDirWin} /opt/galredor_bluecfd; then\n"
                + "    export FOAM_INST_DIR=/opt/galredor_bluecfd\n"
                + "  else\n"
                + "    echo 'ERROR: could not mount a space-free alias for the blueCFD path; wmake cannot build from a path containing spaces.'\n"
                + "    status=1\n"
                + "  fi\n"
                + ";; esac\n"
                + "preBashrc=\"$FOAM_INST_DIR/OpenFOAM-12/etc/pre-bashrc-mingw_w64.sh\"\n"
                + $"if [ $status -eq 0 ] && [ ! -f \"$preBashrc\" ]; then\n"
                + $"  echo \"ERROR: BlueCFD OpenFOAM 12 environment file was not found at $preBashrc.\"\n"
                + $"  echo 'Verify the BlueCFD-Core 2024 installation path.'\n"
                + "  status=127\n"
                + $"fi\n"
                + $"if [ $status -eq 0 ]; then\n"
                + $"  echo 'Setting up the BlueCFD OpenFOAM 12 environment (pre-bashrc-mingw_w64)...'\n"
                + "  source \"$preBashrc\" FOAM_INST_DIR=\"$FOAM_INST_DIR\" WM_PROJECT_DIR=\"$FOAM_INST_DIR/OpenFOAM-12\" WM_MPLIB=MSMPI101\n"
                + $"  status=$?\n"
                + "  if [ -n \"$WM_PROJECT_DIR\" ]; then\n"
                + "    export WM_PROJECT_USER_DIR=\"$FOAM_INST_DIR/ofuser-of12\"\n"
                + "    export FOAM_USER_APPBIN=\"$WM_PROJECT_USER_DIR/platforms/$WM_OPTIONS/bin\"\n"
                + "    export FOAM_USER_LIBBIN=\"$WM_PROJECT_USER_DIR/platforms/$WM_OPTIONS/lib\"\n"
                + "    export PATH=\"$FOAM_USER_APPBIN:$PATH\"\n"
                + "  fi\n"
                + "fi\n"
                + "if [ $status -eq 0 ] && [ -z \"$WM_PROJECT_DIR\" ]; then\n"
                + "  echo 'ERROR: the OpenFOAM environment did not initialize (WM_PROJECT_DIR is empty).'\n"
                + "  status=1\n"
                + "fi\n"
                + "if [ -n \"$WM_PROJECT_DIR\" ] && [ ! -x \"$WM_PROJECT_DIR/wmake/platforms/${WM_ARCH}${WM_COMPILER}/wmkdep\" ]; then\n"
                + "  for d in \"$WM_PROJECT_DIR\"/wmake/platforms/*; do\n"
                + "    [ -x \"$d/wmkdep\" ] || continue\n"
                + "    base=$(basename \"$d\")\n"
                + "    case \"$base\" in *Gcc*) ;; *) continue;; esac\n"
                + "    want=${base%Gcc*}\n"
                + "    wantComp=Gcc${base##*Gcc}\n"
                + "    rulesBase=${want}$(printf '%s' \"$wantComp\" | tr -d '0-9')\n"
                + "    [ -d \"$WM_PROJECT_DIR/wmake/rules/$rulesBase\" ] || continue\n"
                + "    old=${WM_ARCH}${WM_COMPILER}\n"
                + "    echo \"Windows compatibility: '${old}' -> '${base}' (matching the shipped BlueCFD wmake platform)\"\n"
                + "    export WM_ARCH=$want\n"
                + "    export WM_COMPILER=$wantComp\n"
                + "    export WM_OPTIONS=${WM_OPTIONS//$old/$base}\n"
                + "    export FOAM_APPBIN=${FOAM_APPBIN//$old/$base}\n"
                + "    export FOAM_LIBBIN=${FOAM_LIBBIN//$old/$base}\n"
                + "    export FOAM_USER_APPBIN=${FOAM_USER_APPBIN//$old/$base}\n"
                + "    export FOAM_USER_LIBBIN=${FOAM_USER_LIBBIN//$old/$base}\n"
                + "    export PATH=${PATH//$old/$base}\n"
                + "    export LD_LIBRARY_PATH=${LD_LIBRARY_PATH//$old/$base}\n"
                + "    break\n"
                + "  done\n"
                + "fi\n"
                + UmfInstallCommandBuilder.BuildBlueCfdCorePatchStage()
                + $"if [ $status -eq 0 ]; then\n"
                + $"  {compileCommand}\n"
                + $"  status=$?\n"
                + $"fi\n"
                + $"if [ $status -eq 0 ]; then\n"
                + $"  echo 'SUCCESS: UMF compiled successfully.'\n"
                + $"else\n"
                + $"  echo \"ERROR: UMF compile failed with exit code $status.\"\n"
                + $"fi\n"
                + $"echo 'Closing in {closeDelaySeconds} seconds...'\n"
                + $"sleep {closeDelaySeconds}\n"
                + $"exit $status";
        }

        /// <summary>
        /// Meant to be inserted after the environment setup: it reads $status, WM_PROJECT_DIR and
        /// FOAM_LIBBIN, and it may set status. There are four outcomes. If boundBox.C is missing,
        /// or its contents aren't recognised, it warns and skips. If the source is already patched,
        /// it skips the rebuild. If the unpatched invertedBox line is found, it backs up the source
        /// and the six core library files, uses sed to replace the greatBox and invertedBox
        /// definitions with explicit ±vGreat vectors, and greps again to confirm. "cp -n" never
        /// overwrites an existing backup, so reruns keep the first originals. The rebuild uses
        /// nproc jobs (4 if nproc fails) and runs wmake libso in OpenFOAM and then in meshTools. If
        /// it fails, the backups are copied back and status takes the failing exit code.
        /// </summary>
        public static string BuildBlueCfdCorePatchStage()
            => "if [ $status -eq 0 ]; then\n"
            + "  bbSrc=\"$WM_PROJECT_DIR/src/OpenFOAM/meshes/boundBox/boundBox.C\"\n"
            + "  needCoreRebuild=0\n"
            + "  if [ ! -f \"$bbSrc\" ]; then\n"
            + "    echo 'WARNING: boundBox.C not found in the blueCFD core sources; skipping the core patch (GalreDor-Dev/GalreDor#686).'\n"
            + "  elif grep -q 'invertedBox(vector::max, vector::min)' \"$bbSrc\"; then\n"
            + "    echo 'Patching the blueCFD core boundBox static-init bug and rebuilding libOpenFOAM/libmeshTools (GalreDor-Dev/GalreDor#686; first run takes ~20 min)...'\n"
            + "    cp -n \"$bbSrc\" \"$bbSrc.galredor-orig\"\n"
            + "    for f in libOpenFOAM.dll libOpenFOAM.a libOpenFOAM.def libmeshTools.dll libmeshTools.a libmeshTools.def; do\n"
            + "      [ -f \"$FOAM_LIBBIN/$f\" ] && cp -n \"$FOAM_LIBBIN/$f\" \"$FOAM_LIBBIN/$f.galredor-orig\"\n"
            + "    done\n"
            + "    sed -i 's|const Foam::boundBox Foam::boundBox::greatBox(vector::min, vector::max);|const Foam::boundBox Foam::boundBox::greatBox(Foam::vector(-Foam::vGreat, -Foam::vGreat, -Foam::vGreat), Foam::vector(Foam::vGreat, Foam::vGreat, Foam::vGreat)); // GalreDor-Dev/GalreDor#686 static-init-order fix|' \"$bbSrc\"\n"
            + "    sed -i 's|const Foam::boundBox Foam::boundBox::invertedBox(vector::max, vector::min);|const Foam::boundBox Foam::boundBox::invertedBox(Foam::vector(Foam::vGreat, Foam::vGreat, Foam::vGreat), Foam::vector(-Foam::vGreat, -Foam::vGreat, -Foam::vGreat)); // GalreDor-Dev/GalreDor#686 static-init-order fix|' \"$bbSrc\"\n"
            + "    if grep -q 'invertedBox(vector::max, vector::min)' \"$bbSrc\"; then\n"
            + "      echo 'ERROR: could not apply the boundBox core patch (unexpected source contents).'\n"
            + "      status=1\n"
            + "    else\n"
            + "      needCoreRebuild=1\n"
            + "    fi\n"
            + "  elif grep -q 'Foam::vector(-Foam::vGreat' \"$bbSrc\"; then\n"
            + "    echo 'NOTICE: blueCFD core boundBox fix is already applied; skipping the unnecessary libOpenFOAM/libmeshTools rebuild.'\n"
            + "  else\n"
            + "    echo 'NOTE: boundBox.C does not match the known blueCFD-Core 2024-1 layout (possibly fixed upstream); skipping the core patch.'\n"
            + "  fi\n"
            + "  if [ $status -eq 0 ] && [ $needCoreRebuild -eq 1 ]; then\n"
            + "    export WM_NCOMPPROCS=${WM_NCOMPPROCS:-$(nproc 2>/dev/null || echo 4)}\n"
            + "    export LFN_WORKAROUND=1\n"
            + "    ( cd \"$WM_PROJECT_DIR/src/OpenFOAM\" && wmake libso ) && ( cd \"$WM_PROJECT_DIR/src/meshTools\" && wmake libso )\n"
            + "    coreStatus=$?\n"
            + "    if [ $coreStatus -ne 0 ]; then\n"
            + "      echo \"ERROR: blueCFD core rebuild failed with exit code $coreStatus; restoring the original core libraries.\"\n"
            + "      for f in libOpenFOAM.dll libOpenFOAM.a libOpenFOAM.def libmeshTools.dll libmeshTools.a libmeshTools.def; do\n"
            + "        [ -f \"$FOAM_LIBBIN/$f.galredor-orig\" ] && cp \"$FOAM_LIBBIN/$f.galredor-orig\" \"$FOAM_LIBBIN/$f\"\n"
            + "      done\n"
            + "      cp \"$bbSrc.galredor-orig\" \"$bbSrc\"\n"
            + "      status=$coreStatus\n"
            + "    else\n"
            + "      echo 'SUCCESS: blueCFD core patched and rebuilt (boundBox static-init fix).'\n"
            + "    fi\n"
            + "  fi\n"
            + "fi\n";

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' (close the
        /// quote, add an escaped quote, reopen the quote). For example, it's becomes 'it'\''s'. A
        /// null value becomes ''.
        /// </summary>
        private static string ShellQuote(string value) => "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";

        /// <summary>
        /// Clones into BlueCfdCloneRoot after deleting any earlier clone, checks out the pinned
        /// BlueCfdUmfCommit, then runs Allwclean before Allwmake so nothing left from an earlier
        /// build is reused. The config values are inserted without quotes, which works only while
        /// they contain no spaces.
        /// </summary>
        public static string BuildBlueCfdCompileCommandSequence()
        {
            var project = UmfInstallConfig.BlueCfdUmfGitRef;
            var commit = UmfInstallConfig.BlueCfdUmfCommit;
            return
                 $"mkdir -p {UmfInstallConfig.BlueCfdCloneRoot} && cd {UmfInstallConfig.BlueCfdCloneRoot} && " +
                $"rm -rf {UmfInstallConfig.BlueCfdUmfRepoDir} && " +
                $"git clone -b {project} --single-branch {UmfInstallConfig.BlueCfdUmfRepoUrl} {UmfInstallConfig.BlueCfdUmfRepoDir} && " +
                $"cd {UmfInstallConfig.BlueCfdUmfRepoDir} && git checkout {commit} && " +
                $"./Allwclean && ./Allwmake";
        }

        /// <summary>
        /// Requires apt and stops with exit code 1 after 60 seconds if it is missing. The
        /// distribution codename is read from /etc/os-release, using VERSION_CODENAME or else
        /// UBUNTU_CODENAME. Before any key or package source is added, wget --spider checks that
        /// the OpenFOAM package server has a Release file for that codename. The bashrc line is
        /// appended only if grep -F doesn't find it already, so reruns add no duplicate lines. The
        /// doubled braces in the interpolated part produce literal shell braces.
        /// </summary>
        public static string BuildWslOpenFoam12InstallCommand()
        {
            var bashrc = UmfInstallConfig.WslOpenFoamBashrc;
            return
                "command -v apt >/dev/null 2>&1 || { echo 'ERROR: this WSL distribution has no apt; an Ubuntu distribution is required (use the Install WSL button).'; echo 'Closing in 60 seconds...'; sleep 60; exit 1; } && " +
                "sudo apt update && sudo apt install -y wget gnupg build-essential git cmake m4 && " +
                "codename=$(. /etc/os-release && echo ${VERSION_CODENAME:-$UBUNTU_CODENAME}) && " +
                "{ [ -n \"$codename\" ] && wget -q --spider \"http://dl.openfoam.org/ubuntu/dists/$codename/Release\" || { echo \"ERROR: openfoam.org publishes no packages for this distribution (codename: '$codename').\"; echo 'Closing in 60 seconds...'; sleep 60; exit 1; }; } && " +
                "sudo sh -c 'wget -O - https://dl.openfoam.org/gpg.key > /tmp/openfoam.asc && mv /tmp/openfoam.asc /etc/apt/trusted.gpg.d/openfoam.asc' && " +
                "echo \"deb http://dl.openfoam.org/ubuntu $codename main\" | sudo tee /etc/apt/sources.list.d/openfoam.list && " +
                "sudo apt update && sudo apt install -y openfoam12 && " +
                $"{{ grep -qF 'source {bashrc}' ~/.bashrc || echo 'source {bashrc}' >> ~/.bashrc; }} && " +
                "echo 'SUCCESS: OpenFOAM 12 installed successfully.' && echo 'Closing in 60 seconds...' && sleep 60";
        }

        /// <summary>
        /// Does the same clone and pinned checkout as the compile sequence, but doesn't create the
        /// clone root, delete an existing directory or build.
        /// </summary>
        public static string BuildBlueCfdManualCloneCommand() =>
            $"git clone -b {UmfInstallConfig.BlueCfdUmfGitRef} --single-branch {UmfInstallConfig.BlueCfdUmfRepoUrl} {UmfInstallConfig.BlueCfdUmfRepoDir} && cd {UmfInstallConfig.BlueCfdUmfRepoDir} && git checkout {UmfInstallConfig.BlueCfdUmfCommit}";
    }
}
