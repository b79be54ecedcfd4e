#!/bin/bash
# Stand-in for the FluidX3D source tree's make.sh: the FluidX3D source and GPU are not here, so the
# solver is not rebuilt. Logs what it was given (target, folder, defines, setup) to make.log and exits 0.
cd "$(dirname "$0")" || exit 1
{
  echo "FluidX3D stand-in make.sh, target: ${1:-none}"
  echo "folder: $PWD"
  echo "defines: $(grep -h '^#define' src/defines.hpp src/defines_base.hpp 2>/dev/null | tr '\n' ' ')"
  echo "setup: $(grep -c voxelize_stl src/setup.cpp) STL(s); $(grep -m1 'Inflow u(z) \[' src/setup.cpp)"
} | tee make.log
exit 0
