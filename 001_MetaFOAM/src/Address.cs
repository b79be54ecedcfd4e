using System;
using System.Text.Json.Serialization;

namespace MetaFOAM
{
    /// <summary>
    /// Represents the address of a file
    /// </summary>
    public struct Address : IEquatable<Address>
    {
        /// <summary>
        /// OpenFOAM main folder which may contains files or subfolders.
        /// </summary>
        public TopFolder TopFolder { get; set; }

        /// <summary>
        /// The folder name of the region containing the file.
        /// </summary>
        public string RegionFolder { get; set;}

        /// <summary>
        /// The chain of folders within the main folder ending with the folder containing the file.
        /// </summary>
        public string[] MiddleFolders { get; set;}

        /// <summary>
        /// The name of the file.
        /// </summary>
        public string FileName { get; set;}

        /// <summary>
        /// Wheather a regionFolder should be used while compiling the address.
        /// </summary>
        public bool AddRegion { get; set;}

        /// <summary>
        /// Explicit construction with parametrized constructor
        /// </summary>
        /// <param name="topFolder">Main folder which may contains files or subfolders</param>
        /// <param name="regionFolder">The folder name of the region containing the file</param>
        /// <param name="middleFolders">The chain of folders within the main folder ending with the folder containing the file</param>
        /// <param name="fileName">The name of the file</param>
        [JsonConstructor]
        public Address(TopFolder topFolder, string regionFolder, string[] middleFolders, string fileName)
        {
            this.TopFolder = topFolder;
            this.RegionFolder = regionFolder;
            this.MiddleFolders = middleFolders;
            this.FileName = fileName;
            this.AddRegion = false;
        }

        /// <summary>
        /// Explicit construction with parametrized constructor
        /// </summary>
        /// <param name="topFolder">Main folder which may contains files or subfolders</param>
        /// <param name="regionFolder">The folder name of the region containing the file</param>
        /// <param name="fileName">The name of the file</param>
        public Address(TopFolder topFolder, string regionFolder, string fileName)
        {
            this.TopFolder = topFolder;
            this.RegionFolder = regionFolder;
            this.MiddleFolders = [];
            this.FileName = fileName;
            this.AddRegion = false;
        }

        /// <summary>
        /// Explicit construction with parametrized constructor
        /// </summary>
        /// <param name="topFolder">Main folder which may contains files or subfolders</param>
        /// <param name="middleFolders">The chain of folders within the main folder ending with the folder containing the file</param>
        /// <param name="fileName">The name of the file</param>
        public Address(TopFolder topFolder, string[] middleFolders, string fileName)
        {
            this.TopFolder = topFolder;
            this.RegionFolder = string.Empty;
            this.MiddleFolders = middleFolders;
            this.FileName = fileName;
            this.AddRegion = false;
        }

        /// <summary>
        /// Explicit construction with parametrized constructor
        /// </summary>
        /// <param name="topFolder">Main folder which may contains files or subfolders</param>
        /// <param name="fileName">The name of the file</param>
        /// <param name="addRegion">Whether a region folder should be used while compiling the address</param>
        public Address(TopFolder topFolder, string fileName, bool addRegion)
        {
            this.TopFolder = topFolder;
            this.RegionFolder = string.Empty;
            this.MiddleFolders = [];
            this.FileName = fileName;
            this.AddRegion = addRegion;
        }

        /// <summary>
        /// Explicit construction with parametrized constructor
        /// </summary>
        /// <param name="topFolder">Main folder which may contains files or subfolders</param>
        /// <param name="fileName">The name of the file</param>
        public Address(TopFolder topFolder, string fileName)
        {
            this.TopFolder = topFolder;
            this.RegionFolder = string.Empty;
            this.MiddleFolders = [];
            this.FileName = fileName;
            this.AddRegion = false;
        }

        /// <summary>
        /// Complete the address with a given RegionFolder if that field is empty and AddRegion was set to "true"
        /// </summary>
        /// <param name="toComplete">The name of the RegionFolder to complete the address</param>
        public void Complete(string toComplete)
        {
            if (string.IsNullOrEmpty(this.RegionFolder))
            {
                if (AddRegion)
                {
                    this.RegionFolder = toComplete;
                }
            }
        }

        /// <summary>
        /// Converts the current address into a string containing OpenFOAM format address
        /// </summary>
        public readonly override string ToString()
        {
            if (string.IsNullOrEmpty(FileName))
            {
                throw new Exception("FileName is undefined in Address instance");
            }

            if (TopFolder == TopFolder.undefined)
            {
                throw new Exception("TopFolder field is undefined in Address with FileName: " + FileName);
            }

            if (AddRegion)  // RegionFolder included only when AddRegion is defined as 'true'
            {
                if (string.IsNullOrEmpty(RegionFolder))
                {
                    throw new Exception("RegionFolder was not defined in Address with AddRegion set to 'true'. FileName: " + FileName);
                }
            }            

            string topF = (TopFolder) switch
            {
                TopFolder.root => "root",
                TopFolder.system => "system",
                TopFolder.constant => "constant",
                TopFolder.Zero => "0",
                _ => TopFolder.ToString()
            };

            char separator = Path.DirectorySeparatorChar;
            var address = new System.Text.StringBuilder();
            address.Append(topF);

            if (!string.IsNullOrEmpty(RegionFolder))
            {
                address.Append(separator);
                address.Append(RegionFolder);
            }

            if (MiddleFolders != null)
            {
                foreach (var folder in MiddleFolders)
                {
                    address.Append(separator);
                    address.Append(folder);
                }
            }

            address.Append(separator);
            address.Append(FileName);

            return address.ToString();
        }

        /// <summary>
        /// Get the directory part of an Address
        /// </summary>
        /// <returns>A string containing the full directory containing the file</returns>
        public readonly string GetDirectory()
        {
            if (string.IsNullOrEmpty(FileName))
            {
                throw new Exception("FileName is undefined in Address instance");
            }

            if (TopFolder == TopFolder.undefined)
            {
                throw new Exception("TopFolder field is undefined in Address with FileName: " + FileName);
            }

            if (AddRegion)  // RegionFolder included only when AddRegion is defined as 'true'
            {
                if (string.IsNullOrEmpty(RegionFolder))
                {
                    throw new Exception("RegionFolder was not defined in Address with AddRegion set to 'true'. FileName: " + FileName);
                }
            }

            string topF = (TopFolder)switch
            {
                TopFolder.root => "root",
                TopFolder.system => "system",
                TopFolder.constant => "constant",
                TopFolder.Zero => "0",
                _ => TopFolder.ToString()
            };            

            char separator = Path.DirectorySeparatorChar;
            var address = new System.Text.StringBuilder();

            address.Append(topF);

            if (!string.IsNullOrEmpty(RegionFolder))
            {
                address.Append(separator);
                address.Append(RegionFolder);
            }

            if (MiddleFolders != null && MiddleFolders.Length > 0)
            {
                foreach (var folder in MiddleFolders)
                {
                    address.Append(separator);
                    address.Append(folder);
                }
            }

            return address.ToString();
        }

        /// <summary>
        /// Compares this address with another
        /// </summary>
        /// <param name="toTest">Address of file toTest</param>
        /// <returns>Wheather the test address is equal to this address</returns>
        public readonly bool EqualTo(Address toTest)
        {
            return Equals(toTest);
        }

        /// <summary>
        /// Compares this address with another
        /// </summary>
        public readonly bool Equals(Address other)
        {
            if (TopFolder != other.TopFolder)
                return false;

            if (RegionFolder != other.RegionFolder)
                return false;

            if (FileName != other.FileName)
                return false;

            // Handle null arrays
            if (MiddleFolders == other.MiddleFolders)
                return true;  // Both null or same reference

            if (MiddleFolders == null || other.MiddleFolders == null)
                return false;  // One is null, the other isn't

            if (MiddleFolders.Length != other.MiddleFolders.Length)
                return false;

            for (int i = 0; i < MiddleFolders.Length; i++)
            {
                if (MiddleFolders[i] != other.MiddleFolders[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Takes object obj and convert it to an Address then calls .Equals(Address)
        /// </summary>
        /// <param name="obj">Generic object that is casted to Address</param>
        /// <returns>Wheather object obj is an Address equal to this address</returns>
        public readonly override bool Equals(object obj)
        {
            if (obj is Address other)
                return this.Equals(other);

            return false;
        }

        /// <summary>
        /// Provides a hasheable code for to the address
        /// </summary>
        public readonly override int GetHashCode()
        {
            var hash = new HashCode();

            hash.Add(TopFolder);
            hash.Add(RegionFolder);
            hash.Add(FileName);

            // Handle null arrays
            if (MiddleFolders != null)
            {
                hash.Add(MiddleFolders.Length);
                foreach (var folder in MiddleFolders)
                {
                    hash.Add(folder);
                }
            }
            else
            {
                hash.Add(-1); // Different from empty array
            }

            return hash.ToHashCode();
        }

        /// <summary>
        /// Operator to compare two different addresses
        /// </summary>
        public static bool operator ==(Address left, Address right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Operator to test if two addresses are different
        /// </summary>
        public static bool operator !=(Address left, Address right)
        {
            return !left.Equals(right);
        }
    }
}
