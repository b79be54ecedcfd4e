/*
 * Wraps one STL or OBJ mesh as a case file. Copy, GetRawContent and Write all test the STL mesh
 * first, so it wins if both are set, and Copy and Write throw when neither is set.
 */
using System;

namespace MetaFOAM
{
    public class MeshContainer : FileContainer
    {
        public MeshContainer() { }


        public MeshContainer(Address address, STLMesh stlMesh):base("MeshContainer",address)
        {
            STLMesh = stlMesh;
        }

        public MeshContainer(Address address, OBJMesh objMesh) : base("MeshContainer", address)
        {
            OBJMesh = objMesh;
        }

        public STLMesh? STLMesh { get; set; }
        public OBJMesh? OBJMesh { get; set; }

        public override FileContainer Copy()
        {
            if(STLMesh !=null)
            {
                return new MeshContainer(Address, new STLMesh(STLMesh));
            }
            else if(OBJMesh !=null)
            {
                return new MeshContainer(Address, new OBJMesh(OBJMesh));
            }
            else
            {
                throw new Exception("MeshContainer has no non-null mesh");
            }
        }

        public override string GetRawContent()
        {
            if(STLMesh != null)
            {
                return STLMesh.GetASCIIText();
            }

            // Only STL meshes have text output; with an OBJ mesh this placeholder string is
            // returned.
            return "OBJMesh has no raw content implemented yet";
        }

        public override bool Write(string caseDir)
        {
            // Creates the target folder first so both writers can open their paths.
            Directory.CreateDirectory(Path.Combine(caseDir, Address.GetDirectory()));
            if(STLMesh != null)
            {
                // Appends the extension when it is missing, so "terrain" becomes "terrain.stl".
                // The EndsWith check is case-sensitive, so "T.STL" becomes "T.STL.stl".
                string? meshPath = Path.Combine(caseDir, Address.GetDirectory(), Address.FileName.EndsWith(".stl") ? Address.FileName : Address.FileName + ".stl");
                if(string.IsNullOrEmpty(meshPath))
                {
                    return false;
                }
                STLMesh.WriteASCIISTL(meshPath);
                return true;
            }
            else if (OBJMesh != null)
            {
                string? meshPath = Path.Combine(caseDir, Address.GetDirectory(), Address.FileName.EndsWith(".obj") ? Address.FileName : Address.FileName + ".obj");
                if (string.IsNullOrEmpty(meshPath))
                {
                    return false;
                }
                OBJMesh.Write(meshPath);
                return true;
            }

            throw new Exception("MeshContainer has not non-null mesh");
        }
    }
}
