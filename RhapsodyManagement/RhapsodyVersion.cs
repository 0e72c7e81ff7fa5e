/*
 * Represents a five-part version (Major, Minor, Maintenance, Build, IFixNumber). It parses dotted
 * text plus an optional iFix suffix, formats compactly, and orders by comparing the parts in that
 * sequence. Value equality comes from the overridden Equals, the IEqualityComparer methods and the
 * == and != operators. The static Comparer offers the same ordering as an IComparer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public class RhapsodyVersion : IComparable<RhapsodyVersion>, IEqualityComparer<RhapsodyVersion>
    {
        public static readonly RhapsodyVersionComparer Comparer = new RhapsodyVersionComparer();

        public UInt16 Major;
        public UInt16 Minor;
        public UInt16 Maintenance;
        public UInt16 Build;
        public UInt16 IFixNumber;

        public RhapsodyVersion(UInt16 Major, UInt16 Minor = 0, UInt16 Maintenance = 0, UInt16 Build = 0, UInt16 IFixNumber = 0)
        {
            this.Major = Major;
            this.Minor = Minor;
            this.Maintenance = Maintenance;
            this.Build = Build;
            this.IFixNumber = IFixNumber;
        }

        public RhapsodyVersion()
        {
        }

        public bool IsSupported(RhapsodyVersion currentVersion)
        {
            return Major == currentVersion.Major && Minor == currentVersion.Minor && Maintenance == currentVersion.Maintenance && Build == currentVersion.Build;
        }

        public int CompareTo(RhapsodyVersion other)
        {
            int result = Major.CompareTo(other.Major);
            if (result != 0)
                return result;

            result = Minor.CompareTo(other.Minor);
            if (result != 0)
                return result;

            result = Maintenance.CompareTo(other.Maintenance);
            if (result != 0)
                return result;

            result = Build.CompareTo(other.Build);
            if (result != 0)
                return result;

            return IFixNumber.CompareTo(other.IFixNumber);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RhapsodyVersion))
                return false;

            return Equals(this, (RhapsodyVersion)obj);
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        /// <summary>
        /// Compares all five parts, including IFixNumber, unlike IsSupported.
        /// </summary>
        public bool Equals(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.Major == y.Major && x.Minor == y.Minor && x.Maintenance == y.Maintenance && x.Build == y.Build && x.IFixNumber == y.IFixNumber;
        }

        public int GetHashCode(RhapsodyVersion obj)
        {
            return Major.GetHashCode() ^ Minor.GetHashCode() ^ Maintenance.GetHashCode() ^ Build.GetHashCode() ^ IFixNumber.GetHashCode();
        }

        public string ToString(bool includeIFix)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(Major);

            if (Minor > 0 || Maintenance > 0 || Build > 0)
            {
                sb.Append('.');
                sb.Append(Minor);
            }

            if (Maintenance > 0 || Build > 0)
            {
                sb.Append('.');
                sb.Append(Maintenance);
            }

            if (Build > 0)
            {
                sb.Append('.');
                sb.Append(Build);
            }

            if (includeIFix && IFixNumber > 0)
            {
                sb.Append(" iFix");
                sb.Append(IFixNumber);
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>
        /// Parses the dotted part, then the optional ifix text. Blank text means no fix. Otherwise
        /// it must start with iFix in any letter case followed by a UInt16, so IFIX12 gives 12;
        /// anything else returns false.
        /// </summary>
        public static bool TryParse(string value, string ifix, out RhapsodyVersion version)
        {
            if (TryParse(value, out version))
            {
                if (ifix.NotWhitespace())
                {
                    if (ifix.StartsWith("iFix", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!UInt16.TryParse(ifix.Substring(4), out version.IFixNumber))
                            return false;
                    }
                    else
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// version is never null on return, even on failure, and may hold the parts parsed before
        /// the failure. One to four dot-separated UInt16 parts are accepted, and missing parts stay
        /// 0, so 9.0.1 gives 9.0.1.0. Five parts (1.2.3.4.5), an empty part (8..1) or a part above
        /// 65535 fail.
        /// </summary>
        public static bool TryParse(string value, out RhapsodyVersion version)
        {
            version = new RhapsodyVersion();
            if (!value.NotWhitespace())
                return false;

            string[] parts = value.Split('.');
            if (parts.Length == 0 || parts.Length > 4)
                return false;

            bool result = UInt16.TryParse(parts[0], out version.Major);

            if (!result)
                return false;

            if (parts.Length > 1 && !UInt16.TryParse(parts[1], out version.Minor))
                return false;

            if (parts.Length > 2 && !UInt16.TryParse(parts[2], out version.Maintenance))
                return false;

            if (parts.Length > 3 && !UInt16.TryParse(parts[3], out version.Build))
                return false;

            return true;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the five-part Equals decides.
        /// </summary>
        public static bool operator ==(RhapsodyVersion x, RhapsodyVersion y)
        {
            bool xNull = x is null;
            bool yNull = y is null;
            if (xNull && yNull)
                return true;

            if (xNull || yNull)
                return false;

            return x.Equals(y);
        }

        public static bool operator !=(RhapsodyVersion x, RhapsodyVersion y)
        {
            return !(x == y);
        }

        /// <summary>
        /// The ordering operators call CompareTo on x, so x must not be null.
        /// </summary>
        public static bool operator >(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.CompareTo(y) > 0;
        }

        public static bool operator >=(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.CompareTo(y) >= 0;
        }

        public static bool operator <(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.CompareTo(y) < 0;
        }

        public static bool operator <=(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.CompareTo(y) <= 0;
        }
    }
}
