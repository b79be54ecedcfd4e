// Stand-in for the FluidX3D source tree's src/defines.hpp (the FluidX3D source is not here): the run script renames it defines_base.hpp.
#define D3Q19
#define SRT
