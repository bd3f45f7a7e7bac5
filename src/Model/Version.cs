/*
 * Holds a four-part dotted version number, parsed from text or built from integers, with value
 * equality and ordering that compare the parts from most to least significant.
 */
using System;

namespace SeamUploader.Model
{
  class Version
  {
    public readonly int Major;
    public readonly int Minor;
    public readonly int Rev;
    public readonly int RC;

    public Version(string versionStr)
    {
      try
      {
        string[] s = versionStr.Split('.');
        Major = int.Parse(s[0]);
        Minor = int.Parse(s[1]);
        Rev = int.Parse(s[2]);
        RC = int.Parse(s[3]);
      }
      catch
      {
        // Any parse or index failure is rethrown as this single exception type, with the offending
        // text in the message.
        throw new ApplicationException("Invalid version string " + versionStr);
      }
    }

    public Version(int major, int minor, int rev, int rc)
    {
      Major = major;
      Minor = minor;
      Rev = rev;
      RC = rc;
    }


    public override bool Equals(object obj)
    {
      // A non-Version argument becomes null through the as-cast, so the comparison returns false.
      return this == obj as Version;
    }

    public override int GetHashCode()
    {
      return Major * Minor + Rev + RC;
    }


    public static bool operator==(Version lhs, Version rhs)
    {
      // The object casts use reference comparison, which keeps this operator from calling itself.
      if ((object)lhs == null || (object)rhs == null)
        return (object)lhs == (object)rhs;
      return rhs.Major == lhs.Major && rhs.Minor == lhs.Minor && rhs.Rev == lhs.Rev && rhs.RC == lhs.RC;
    }

    public static bool operator!=(Version lhs, Version rhs)
    {
      return !(lhs == rhs);
    }

    public static bool operator>(Version lhs, Version rhs)
    {
      if (lhs.Major > rhs.Major)
        return true;
      if (lhs.Major < rhs.Major)
        return false;

      if (lhs.Minor > rhs.Minor)
        return true;
      if (lhs.Minor < rhs.Minor)
        return false;

      if (lhs.Rev > rhs.Rev)
        return true;
      if (lhs.Rev < rhs.Rev)
        return false;

      return lhs.RC > rhs.RC;
    }

    public static bool operator<(Version lhs, Version rhs)
    {
      if (lhs.Major < rhs.Major)
        return true;
      if (lhs.Major > rhs.Major)
        return false;

      if (lhs.Minor < rhs.Minor)
        return true;
      if (lhs.Minor > rhs.Minor)
        return false;

      if (lhs.Rev < rhs.Rev)
        return true;
      if (lhs.Rev > rhs.Rev)
        return false;

      return lhs.RC < rhs.RC;
    }


    public override string ToString()
    {
      return string.Format("{0}.{1}.{2}.{3}", Major, Minor, Rev, RC);
    }
  }
}
