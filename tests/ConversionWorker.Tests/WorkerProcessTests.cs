/*
 * Plays the host for the conversion worker executable: each test writes one JSON document to the
 * worker's standard input, closes it, then reads the exit code and standard output. In these tests
 * a converted job exits 0, a job that passes the token check but cannot be converted exits 1, a
 * refused token exits 2 and an unreadable job exits 3, and failures name their cause in an "error"
 * field. Validation runs the same executable with a switch and answers one JSON line per request
 * line. Tokens are signed with a random secret set once per test process and passed on to each
 * worker through the environment.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Convert2IDML.ConversionWizard;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace ConversionWorker.Tests;

/// <summary>Runs the built worker executable, with the native stand-ins beside it, as the app does.</summary>
public sealed class WorkerProcessTests : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, which is why the tests can read "success" and
    /// edit input["job"] by those keys.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder,
    /// removed again in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("worker-tests-").FullName;

    // The tests play the host: their signing secret reaches the workers they start through the environment.
    static WorkerProcessTests() => Environment.SetEnvironmentVariable(ConversionJobTokenSigner.SecretVariable,
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Converts_a_signed_job_to_the_destination()
    {
        // Only a header, one empty object and the end marker; the result must still report "pdf"
        // as the document type.
        var source = WriteFile("brochure.pdf", "%PDF-1.7\n1 0 obj\n<<>>\nendobj\n%%EOF\n");
        var destination = Path.Combine(_folder, "brochure_idml", "brochure.idml");

        var (exitCode, stdout) = RunWorker(InputJson(MakeJob(source, destination)));

        Assert.Equal(0, exitCode);
        var result = JsonNode.Parse(stdout)!;
        Assert.True((bool)result["success"]!, stdout);
        Assert.Equal(destination, (string)result["outputPath"]!);
        Assert.Equal("pdf", (string)result["documentType"]!);
        Assert.True(File.Exists(destination));
    }

    /// <summary>
    /// Each case reaches the worker with a token that fails one check, and the expected reason must
    /// appear in the "error" text.
    /// </summary>
    [Theory]
    [InlineData("tampered", "DigestMismatch")]
    [InlineData("expired", "Expired")]
    [InlineData("reused", "Reused")]
    [InlineData("other host run", "InvalidSignature")]
    public void Refuses_a_token_that_does_not_hold_with_exit_2(string kind, string reason)
    {
        // The source does not exist, so a job that got past the token would fail with exit 1.
        var job = MakeJob(Path.Combine(_folder, "missing.indd"), Path.Combine(_folder, "out", "missing.idml"));
        var token = ConversionJobTokenIssuer.Issue(job);
        string input;
        switch (kind)
        {
            case "tampered":
                // The token was issued for job but travels with a job whose destination differs,
                // so its job digest no longer matches.
                var other = MakeJob(job.SourcePath, Path.Combine(_folder, "elsewhere", "missing.idml"));
                input = JsonSerializer.Serialize(new ConversionWorkerInput { Job = other, Token = token }, Wire);
                break;
            case "expired":
                // Signed with this host's secret and bound to the same job digest, but Exp is five
                // seconds in the past, so expiry is the only check that fails.
                var claims = new ConversionJobTokenClaims
                {
                    Jti = Guid.NewGuid().ToString(),
                    Exp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5,
                    HostBundleIdentifier = job.HostBundleIdentifier,
                    LicenseId = job.LicenseId,
                    JobDigest = ConversionJobTokenSigner.Digest(job)
                };
                var expired = new ConversionJobToken { Claims = claims, Signature = ConversionJobTokenSigner.Sign(claims) };
                input = JsonSerializer.Serialize(new ConversionWorkerInput { Job = job, Token = expired }, Wire);
                break;
            default:
                // Reached for "reused" and "other host run": the input is first sent once
                // unchanged, and exit 1 there shows the token passed and the missing source
                // failed, so the later run meets a used token; a run without the host secret still
                // reports InvalidSignature.
                input = JsonSerializer.Serialize(new ConversionWorkerInput { Job = job, Token = token }, Wire);
                Assert.Equal(1, RunWorker(input).ExitCode);
                break;
        }

        // A worker started without this host's secret cannot verify what it signed.
        var (exitCode, stdout) = kind == "other host run" ? RunWorker(input, hostSecret: false) : RunWorker(input);

        Assert.Equal(2, exitCode);
        Assert.Contains(reason, (string)JsonNode.Parse(stdout)!["error"]!);
    }

    /// <summary>
    /// Checked in this process, without a worker: marking the Jti consumed is enough to make the
    /// issued token fail as Reused.
    /// </summary>
    [Fact]
    public void A_token_marked_consumed_by_the_host_is_refused()
    {
        var job = MakeJob(Path.Combine(_folder, "a.indd"), Path.Combine(_folder, "a_idml", "a.idml"));
        var token = ConversionJobTokenIssuer.Issue(job);

        ConversionJobTokenIssuer.MarkConsumed(token.Claims.Jti);

        Assert.Equal(ConversionJobTokenValidationError.Reused, ConversionJobTokenValidator.Validate(token, job));
    }

    /// <summary>
    /// Three faults: JSON cut off after "job":, the lowResolutionPreferences member removed, and
    /// that member set to the number 99.
    /// </summary>
    [Theory]
    [InlineData("{\"job\":")]
    [InlineData("drop lowResolutionPreferences")]
    [InlineData("lowResolutionPreferences 99")]
    public void Rejects_a_malformed_job_with_exit_3(string change)
    {
        var job = MakeJob(Path.Combine(_folder, "a.indd"), Path.Combine(_folder, "a_idml", "a.idml"));
        var input = JsonNode.Parse(InputJson(job))!;
        var jobNode = input["job"]!.AsObject();
        // For "drop lowResolutionPreferences", change[5..] is "lowResolutionPreferences"; for
        // "lowResolutionPreferences 99", change[..^3] strips " 99" to give the same key.
        if (change.StartsWith("drop "))
            jobNode.Remove(change[5..]);
        else if (change.EndsWith(" 99"))
            jobNode[change[..^3]] = 99;

        // The cut-off case sends its own text as it stands, not the edited input.
        var (exitCode, stdout) = RunWorker(change.StartsWith('{') ? change : input.ToJsonString());

        Assert.Equal(3, exitCode);
        Assert.StartsWith("Malformed job", (string)JsonNode.Parse(stdout)!["error"]!);
    }

    [Fact]
    public void Validation_session_answers_each_request()
    {
        var pdf = WriteFile("valid.pdf", "%PDF-1.7\n%%EOF\n");
        var text = WriteFile("notes.pdf", "just some notes");
        string Request(string path) => JsonSerializer.Serialize(
            new ValidationWorkerRequest { Path = path, DocumentType = WizardDocumentType.Pdf },
            ValidationWorkerRequest.WireOptions);

        // Both requests go in one stdin, each ended by a newline; the true fills hostSecret so
        // that WorkerSwitch reaches the params arguments and selects validation.
        var (exitCode, stdout) = RunWorker(Request(pdf) + "\n" + Request(text) + "\n", true, ValidationWorkerRequest.WorkerSwitch);

        Assert.Equal(0, exitCode);
        // RemoveEmptyEntries drops the empty piece after the final newline, so only real answers
        // are counted.
        var answers = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonSerializer.Deserialize<ValidationWorkerResponse>(line, ValidationWorkerRequest.WireOptions)!)
            .ToList();
        Assert.Equal(2, answers.Count);
        Assert.Equal((pdf, "ok"), (answers[0].Path, answers[0].Classification));
        Assert.True(answers[0].Version > 0);
        // A file whose content is not a PDF is classified "invalid" and carries no version.
        Assert.Equal((text, "invalid", (double?)null), (answers[1].Path, answers[1].Classification, answers[1].Version));
    }

    private string WriteFile(string name, string content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Uses a null license id; Make returns a nullable value, hence the null-forgiving operator.
    /// </summary>
    private static ConversionJobSpec MakeJob(string source, string destination) =>
        ConversionJobSpec.Make(source, destination, "idml", null, "FenleLioSE",
            LowResolutionPreferenceStates.None, linkToLowResolutionImages: false)!;

    private static string InputJson(ConversionJobSpec job) =>
        JsonSerializer.Serialize(new ConversionWorkerInput { Job = job, Token = ConversionJobTokenIssuer.Issue(job) }, Wire);

    private static (int ExitCode, string Stdout) RunWorker(string stdin, bool hostSecret = true, params string[] args)
    {
        // The worker executable is expected beside the test assembly, with the .exe suffix only on
        // Windows.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ConversionWorker.exe" : "ConversionWorker"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        // Environment starts as a copy of this process's variables, which include the secret from
        // the static constructor; removing it starts a worker that holds no secret.
        if (!hostSecret)
            startInfo.Environment.Remove(ConversionJobTokenSigner.SecretVariable);

        using var process = Process.Start(startInfo)!;
        // Closing stdin tells the worker the input is complete, and reading all output before
        // WaitForExit keeps a full output pipe from blocking the worker.
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEnd();
        // A worker still running after 60 seconds fails the test.
        Assert.True(process.WaitForExit(60_000), "worker did not exit");
        return (process.ExitCode, stdout);
    }
}
