// Stand-in for Grasshopper (Grasshopper.Kernel.Parameters): the typed parameters the input and output
// managers create. Each holds its items as the plain value type; the Generic one holds goo.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Parameters;

public class Param_String : GH_PersistentParam<string> { }
public class Param_Number : GH_PersistentParam<double> { }
public class Param_Integer : GH_PersistentParam<int> { }
public class Param_Boolean : GH_PersistentParam<bool> { }
public class Param_Vector : GH_PersistentParam<Vector3d> { }
public class Param_Brep : GH_PersistentParam<Brep> { }
public class Param_Box : GH_PersistentParam<Box> { }
public class Param_Mesh : GH_PersistentParam<Mesh> { }
public class Param_GenericObject : GH_PersistentParam<IGH_Goo> { }
