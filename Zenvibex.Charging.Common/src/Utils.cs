/*
 * Static helpers: a process-relative clock, path and disk queries, current-to-power conversions,
 * call-stack and exception text, hex conversion, and SHA-512 and PBKDF2 password hashing. The only
 * shared state is the stopwatch, started when the class is first used, and one SHA512 instance
 * that a lock serialises.
 */
using Zenvibex.Charging.Common.BE;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Zenvibex.Charging.Common
{
  public static class Utils
  {
    /// <summary>
    /// -1 ms is the value .NET wait and timer APIs treat as an infinite timeout.
    /// </summary>
    public static readonly TimeSpan Forever = new TimeSpan(0, 0, 0, 0, -1);
    private static readonly SHA512 _sha512 = SHA512.Create();
    private static readonly Stopwatch _stopwatch = new Stopwatch();

    /// <summary>
    /// Counts from the first use of Utils, not from process start, and is unaffected by wall-clock
    /// changes.
    /// </summary>
    public static TimeSpan Now => _stopwatch.Elapsed;

    static Utils()
    {
      _stopwatch.Start();
    }

    public static string GetDirectoryName(string directory)
    {
      var name = Path.GetDirectoryName(directory);
      // Removes a leading file:\ prefix; any other form, including one with forward slashes, is
      // returned unchanged.
      if (name.StartsWith(@"file:\"))
        name = name.Substring(@"file:\".Length);
      return name;
      
    }

    public static string GetApplicationDirectory()
    {
      return GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
    }

    public static string GetLogPath()
    {
      // A relative path, so it resolves against the current directory.
      return @"log/zenvibex";
    }

    public static long GetAvailableBytesInCurrentDirectory()
    {
      var drive = new DriveInfo(Directory.GetCurrentDirectory());
      // Free space on the drive holding the current directory that is available to the current
      // user.
      return drive.AvailableFreeSpace;
    }

    public static T Min<T>(params T[] args) => args.Min();
    public static T Max<T>(params T[] args) => args.Max();

    public static float ToKw(float amperes, bool isThreePhase)
    {
      var numberOfPhases = isThreePhase ? 3 : 1;
      // 16 A on three phases gives 16 * 3 * 230 / 1000 = 11.04.
      return amperes * numberOfPhases * 230f / 1000f;
    }

    public static float ToKw(float amperes, PhaseUsed phaseUsed)
    {
      // Same formula, with the phase count taken from PhaseUsed.
      var numberOfPhases = (int)phaseUsed.NumberOfPhases();
      return amperes * numberOfPhases * 230f / 1000f;
    }

    public static double Kwh2C(double kwh)
    {
      // 1 kWh gives 1 / 230 * 3600000, about 15652.17.
      return kwh / 230.0 * 3600000;
    }

    public static string GetCallStack()
    {
      try
      {
        var sb = new StringBuilder(1000);
        // Skipping one frame leaves GetCallStack itself out. If anything fails, the exception text
        // is returned instead of the stack.
        var st = new StackTrace(1, false);
        for (var i = 0; i < st.FrameCount; i++)
        {
          var frame = st.GetFrame(i);
          var method = frame.GetMethod();
          var declaringType = method.DeclaringType;
          var name = declaringType == null ? "none" : declaringType.FullName;
          sb.AppendFormat("called by {0}.{1} ({2})", name, method.Name, method.MemberType).AppendLine();
        }

        return sb.ToString();
      }
      catch (Exception e)
      {
        return e.ToString();
      }
    }

    public static int CeilDiv(int a, int b)
    {
      // Rounds the quotient up for positive operands: CeilDiv(7, 3) = 9 / 3 = 3 and CeilDiv(6, 3)
      // = 8 / 3 = 2.
      return (a + (b - 1)) / b;
    }
    
    public static long CeilDiv(long a, long b)
    {
      return (a + (b - 1)) / b;
    }
    
    public static IPAddress ParseHost(string host)
    {
      try
      {
        return IPAddress.Parse(host);
      }
      catch
      {
        // ignored
      }

      // Text that is not an IP literal goes to a DNS lookup, and the first listed address is
      // returned, which may be IPv4 or IPv6.
      var hostEntry = Dns.GetHostEntry(host);
      var ipAddress = hostEntry.AddressList[0];
      return ipAddress;
    }

    public static string StringToHex(string s)
      => BitConverter.ToString(Encoding.UTF8.GetBytes(s)).Replace("-", "");

    public static string HexToString(string hex)
      => string.Join(string.Empty, Enumerable.Range(0, hex.Length)
        .Where(x => x % 2 == 0) // only even numbers
        .Select(x => Convert.ToChar(Convert.ToUInt32(hex.Substring(x, 2), 16))));

    public static byte[] Sha512(byte[] input)
    {
      // A shared HashAlgorithm instance is not thread-safe, so calls are serialised.
      lock (_sha512)
        return _sha512.ComputeHash(input);
    }

    public static string Sha512AndBase64(string text)
    {
      var bytes = Sha512(Encoding.UTF8.GetBytes(text));
      return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The count is stored in each hash and read back by VerifyPassword, so hashes made with
    /// another count still verify.
    /// </summary>
    private const int PasswordHashIterations = 210000;

    /// <summary>
    /// Salted PBKDF2 (SHA512) hash of a password to store: "$pbkdf2-sha512$iterations$salt$hash",
    /// salt and hash in Base64.
    /// </summary>
    public static string HashPassword(string password)
    {
      // A fresh 16-byte random salt per call means equal passwords give different strings; the
      // 64-byte output is the SHA-512 size.
      var salt = RandomNumberGenerator.GetBytes(16);
      var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA512, 64);
      return $"$pbkdf2-sha512${PasswordHashIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Checks a password against a stored hash of HashPassword or, for hashes stored before it,
    /// of Sha512AndBase64.
    /// </summary>
    public static bool VerifyPassword(string password, string encodedPassword)
    {
      var parts = encodedPassword?.Split('$');
      // A "$pbkdf2-sha512$n$salt$hash" string splits into five parts, the first empty; anything
      // else is compared as an unsalted SHA-512 Base64 string.
      if (parts == null || parts.Length != 5 || parts[1] != "pbkdf2-sha512")
        return encodedPassword == Sha512AndBase64(password);
      var hash = Convert.FromBase64String(parts[4]);
      // The output length comes from the stored hash, and FixedTimeEquals compares without
      // stopping at the first differing byte.
      return CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(password,
        Convert.FromBase64String(parts[3]), int.Parse(parts[2]), HashAlgorithmName.SHA512, hash.Length));
    }

    public static string GetAllExceptionMessages(this Exception ex)
    {
      var stringBuilder = new StringBuilder(256);
      // An exception with one inner exception gives "System.Exception: outer -->
      // System.IO.IOException: inner".
      stringBuilder.AppendFormat("{0}: {1}", ex.GetType().FullName, ex.Message);
      if (ex.InnerException == null)
        return stringBuilder.ToString();

      stringBuilder.Append(" --> ");
      GetAllExceptionMessagesRecursive(ex.InnerException, stringBuilder);

      return stringBuilder.ToString();
    }

    private static void GetAllExceptionMessagesRecursive(Exception ex, StringBuilder stringBuilder)
    {
      stringBuilder.AppendFormat("{0}: {1}", ex.GetType().FullName, ex.Message);

      if (ex.InnerException == null)
        return;

      stringBuilder.Append(" --> ");
      GetAllExceptionMessagesRecursive(ex.InnerException, stringBuilder);
    }
  }
}
