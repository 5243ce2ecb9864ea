/*
 * Holds a three-part version number, reads it from JSON text or a UTF-8 file with
 * DataContractJsonSerializer, writes it back to a file, and orders versions by packing the parts
 * into one integer. CreateLocalLauncher builds the version from the constants below. Both readers
 * return null on any failure, so callers check for null before comparing.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;

namespace WinHeroLauncher
{
    public class VersionInfo : System.IComparable<VersionInfo>
    {
        const int Launcher_Major = 1;
        const int Launcher_Minor = 0;
        const int Launcher_Revision = 0;

        public class Master_Version
        {
            public int major { get; set; }
            public int minor { get; set; }
            public int revision { get; set; }
        }
        public Master_Version master_version { get; set; } = new Master_Version();

        public override string ToString()
        {
            if ( master_version == null ) return base.ToString() ;
            return $"{master_version.major}.{master_version.minor}.{master_version.revision}" ;
        }

        public int ToInt
        {
            // Major is kept as is, and minor and revision are padded to three digits and joined.
            // For example, 1.2.34 becomes "1002034", which is 1002034. Minor and revision must
            // stay within 0 to 999 for the packed values to sort like the versions.
            get { return int.Parse(string.Format("{0:d}{1:d3}{2:d3}", master_version.major, master_version.minor, master_version.revision)) ; }
        }

        public static VersionInfo CreateFromJson(string json )
        {
            try {
                var ser = new DataContractJsonSerializer(typeof(VersionInfo));
                using (var stream1 = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    // Any exception, and any result that is not a VersionInfo, gives null.
                    return ser.ReadObject(stream1) as VersionInfo;
                }
            } catch (Exception) {
            }
            return null;
        }

        public static VersionInfo CreateLocalLauncher()
        {
            return new VersionInfo() {
                master_version = {
                    major = Launcher_Major,
                    minor = Launcher_Minor,
                    revision = Launcher_Revision
                }
            } ;
        }

        public bool WriteJson(string fpath)
        {
            var ser = new DataContractJsonSerializer(typeof(VersionInfo));
            try {
                using (var stream1 = new FileStream(fpath, FileMode.Create)) {
                    ser.WriteObject(stream1, this);
                }
            } catch ( Exception ) {
                // The return value is inverted: true means the write failed and false means it
                // succeeded.
                return true ;
            }

            return false ;
        }

        public static VersionInfo CreateFromLocalJson(string fpath) 
        {
            // A missing file gives null without raising an exception.
            if (!File.Exists(fpath)) return null;
            try {
                string json ;
                using (var reader = new StreamReader(fpath, System.Text.Encoding.UTF8)) {
                    json = reader.ReadToEnd() ;
                }
                var ser = new DataContractJsonSerializer(typeof(VersionInfo));
                using (var stream1 = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    return ser.ReadObject(stream1) as VersionInfo;
                }
            } catch (Exception) {
            }
            return null;
        }

        public int CompareTo(VersionInfo other)
        {
            if ( master_version == null || other.master_version == null ) {
                throw new System.ArgumentException();
            }
            // The sign gives the order. For example, 1.0.0 against 1.2.0 gives 1000000 - 1002000 =
            // -2000, so this version is older.
            return this.ToInt - other.ToInt ;
        }

        public int CompareTo(MetaVersionInfo other)
        {
            if ( master_version == null || other.StandaloneWindows64 == null ) {
                throw new System.ArgumentException();
            }
            // The other side must have StandaloneWindows64 set, and its ToInt is compared the same
            // way.
            return this.ToInt - other.ToInt ;
        }
    }
}
