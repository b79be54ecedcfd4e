// Stand-in for the FluidX3D source tree's src/setup.cpp (the FluidX3D source is not here): the run script replaces it with the case's setup.cpp.
