using System.Collections.Generic;
using System.IO;
using System.Threading;
using Convert2IDML.ConversionWizard;

namespace ConversionWorker;

/// <summary>
/// Each job runs in a new worker process, so the validator's in-memory replay set alone never sees
/// a token an earlier worker accepted. This ledger keeps the accepted token ids, with their expiry,
/// in one file per user that every worker reads and writes under an exclusive lock.
/// </summary>
internal static class ConsumedJobTokenLedger
{
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(10);

    private static string LedgerPath =>
        Path.Combine(Path.GetTempPath(), "ConversionWorker", "consumed-job-tokens.txt");

    /// <summary>
    /// <see cref="ConversionJobTokenValidator.Validate"/>, then the replay check against the ledger;
    /// an accepted token's id is recorded. When the ledger cannot be used the token is refused.
    /// </summary>
    public static ConversionJobTokenValidationError? Validate(ConversionJobToken token, ConversionJobSpec job)
    {
        var error = ConversionJobTokenValidator.Validate(token, job);
        if (error != null)
        {
            return error;
        }

        using var ledger = OpenExclusive();
        if (ledger == null)
        {
            // A token that cannot be shown unused is not accepted.
            return ConversionJobTokenValidationError.Reused;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var kept = new List<string>();
        using (var reader = new StreamReader(ledger, leaveOpen: true))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split(' ');
                if (parts.Length != 2 || !long.TryParse(parts[1], out var exp) || exp < now)
                {
                    continue;
                }

                if (parts[0] == token.Claims.Jti)
                {
                    return ConversionJobTokenValidationError.Reused;
                }

                kept.Add(line);
            }
        }

        // Expired entries are dropped on each write: an expired token is refused anyway.
        kept.Add($"{token.Claims.Jti} {token.Claims.Exp}");
        ledger.SetLength(0);
        ledger.Position = 0;
        using var writer = new StreamWriter(ledger);
        foreach (var line in kept)
        {
            writer.WriteLine(line);
        }

        return null;
    }

    private static FileStream OpenExclusive()
    {
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LedgerPath)!);
                return new FileStream(LedgerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Another worker holds the ledger.
                Thread.Sleep(50);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
