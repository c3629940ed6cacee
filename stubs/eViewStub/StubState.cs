// Stand-in state: the accounts, groups, saved computers, machines, grants and update feed that the
// account API and the control server share. Seeded from stubs/data/seed.json; kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;
using pl.elmetix.eViewCore;

namespace eViewStub;

public sealed class StubAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string MfaSecret { get; set; } = "";
    public string PendingMfaSecret { get; set; } = "";
    public List<string> RecoveryCodes { get; set; } = new();
    public bool SuggestMfa { get; set; }
    public List<EViewApiGroupDto> Groups { get; } = new();
    public List<EViewApiPeerDto> Peers { get; } = new();
    public List<DateTime> Failures { get; } = new();
}

public sealed class StubMachine
{
    public string MachineId { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public string AccessPassword { get; set; } = "";
    public bool AllowWithoutPrompt { get; set; }
    public string Alias { get; set; } = "";
    public string FriendlyId { get; set; } = "";
    public bool Online { get; set; }
    public List<int[]> Monitors { get; set; } = new();
}

public sealed class StubUpdateFile
{
    public EViewApiUpdateFileDto Dto { get; init; } = new();
    public string Platform { get; init; } = "net8";
    public byte[] Content { get; init; } = [];
}

public sealed class StubState
{
    public readonly object Sync = new();
    public Dictionary<string, StubAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StubMachine> Machines { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> OAuthUsers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Tokens { get; } = new();
    public ConcurrentDictionary<string, (string Email, DateTime ExpiresUtc, int Attempts)> Challenges { get; } = new();
    /// <summary>Pairs (client connection id, target machine id) that the API has granted.</summary>
    public ConcurrentDictionary<(int, string), bool> Grants { get; } = new();
    public List<StubUpdateFile> UpdateFiles { get; } = new();
    public string NormalVersion { get; private set; } = "";
    public string BetaVersion { get; private set; } = "";
    /// <summary>When each update type's feed (0 normal, 1 beta) was last published.</summary>
    public Dictionary<int, DateTime> GenerationUtc { get; } = new() { [0] = DateTime.UtcNow, [1] = DateTime.UtcNow };
    public byte[] IdTokenKey { get; } = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, byte> claiming = new(StringComparer.OrdinalIgnoreCase);
    private readonly ECDsa signingKey = ECDsa.Create();
    private double nextId = 100;

    public static StubState Load(string dataDir)
    {
        var state = new StubState();
        state.signingKey.ImportFromPem(File.ReadAllText(Path.Combine(dataDir, "update-signing-key.pem")));
        JsonNode seed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "seed.json")))!;
        foreach (JsonNode? a in seed["accounts"]!.AsArray())
        {
            var account = new StubAccount
            {
                Email = (string)a!["email"]!,
                Password = (string)a["password"]!,
                MfaSecret = (string?)a["mfaSecret"] ?? "",
                SuggestMfa = (bool?)a["suggestMfa"] ?? false,
                RecoveryCodes = a["recoveryCodes"]?.AsArray().Select(x => (string)x!).ToList() ?? new()
            };
            account.Groups.Add(new EViewApiGroupDto { Id = 1, Name = "All" });
            state.Accounts[account.Email] = account;
        }
        foreach (var pair in seed["oauth"]!.AsObject())
            state.OAuthUsers[pair.Key] = (string)pair.Value!;
        foreach (JsonNode? g in seed["groups"]!.AsArray())
            state.Accounts[(string)g!["account"]!].Groups.Add(new EViewApiGroupDto { Id = (double)g["id"]!, Name = (string)g["name"]! });
        foreach (JsonNode? p in seed["peers"]!.AsArray())
        {
            StubAccount account = state.Accounts[(string)p!["account"]!];
            double groupId = (double)p["groupId"]!;
            account.Peers.Add(new EViewApiPeerDto
            {
                Id = state.nextId++,
                MachineId = (string)p["machineId"]!,
                UserMachine = (string?)p["userMachine"] ?? "",
                OwnName = (string?)p["ownName"] ?? "",
                GroupId = groupId,
                GroupName = account.Groups.First(x => x.Id == groupId).Name,
                AccessPassword = (string?)p["accessPassword"] ?? ""
            });
        }
        foreach (JsonNode? c in seed["computers"]!.AsArray())
        {
            var machine = c.Deserialize<StubMachine>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            state.Machines[machine.MachineId] = machine;
        }
        JsonNode update = seed["update"]!;
        state.NormalVersion = (string)update["normalVersion"]!;
        state.BetaVersion = (string)update["betaVersion"]!;
        foreach (JsonNode? f in update["files"]!.AsArray())
            state.AddUpdateFile((long)f!["id"]!, (string)f["appKind"]!, (string)f["fileName"]!, (int)f["updateType"]!, (string)f["platform"]!,
                Encoding.UTF8.GetBytes((string)f["content"]!), (bool?)f["tamperSignature"] ?? false, (string?)f["version"] ?? "0.0.0.0");
        return state;
    }

    /// <summary>
    /// Version "0.0.0.0" is what the updater reads from a file that carries no version resource, so
    /// plain files compare by hash.
    /// </summary>
    public void AddUpdateFile(long id, string appKind, string fileName, int updateType, string platform, byte[] content, bool tamperSignature, string version = "0.0.0.0")
    {
        string sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        byte[] signature = signingKey.SignData(Encoding.UTF8.GetBytes(UpdateIntegrity.BuildSignedText("stable", updateType, appKind, fileName, version, content.Length, sha)), HashAlgorithmName.SHA256);
        if (tamperSignature)
            signature[^1] ^= 0x5A;
        lock (Sync)
        {
            UpdateFiles.RemoveAll(x => x.Dto.Id == id);
            UpdateFiles.Add(new StubUpdateFile
            {
                Platform = platform,
                Content = content,
                Dto = new EViewApiUpdateFileDto { Id = id, AppKind = appKind, FileName = fileName, Version = version, Sha256 = sha, SizeBytes = content.Length, Signature = Convert.ToBase64String(signature), UpdateType = updateType }
            });
        }
    }

    public StubAccount? AccountForToken(string? token)
        => token != null && Tokens.TryGetValue(token, out string? email) && Accounts.TryGetValue(email, out StubAccount? account) ? account : null;

    public string IssueToken(string email)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Tokens[token] = email;
        return token;
    }

    public static bool VerifyTotp(string secret, string code)
        => code.Length == 6 && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    /// <summary>
    /// Marks a machine id as being claimed. While the mark stands, other claims of the same id answer
    /// machine_claim_race.
    /// </summary>
    public bool TryBeginClaim(string machineId) => claiming.TryAdd(machineId, 0);

    public void EndClaim(string machineId) => claiming.TryRemove(machineId, out _);

    /// <summary>
    /// Finds or first creates the machine with this id and secret. Null code = claimed.
    /// </summary>
    public (StubMachine? Machine, string Code) Claim(string machineId, string secret)
    {
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(secret))
            return (null, "machine_identity_missing");
        if (!TryBeginClaim(machineId))
            return (null, "machine_claim_race");
        try
        {
            lock (Sync)
            {
                if (!Machines.TryGetValue(machineId, out StubMachine? machine))
                {
                    machine = new StubMachine
                    {
                        MachineId = machineId,
                        Secret = secret,
                        AccessPassword = RandomNumberGenerator.GetInt32(1000, 10000).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };
                    Machines[machineId] = machine;
                }
                else if (machine.Secret.Length == 0)
                    machine.Secret = secret;
                return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(machine.Secret), Encoding.UTF8.GetBytes(secret))
                    ? (machine, "")
                    : (null, "machine_secret_mismatch");
            }
        }
        finally
        {
            EndClaim(machineId);
        }
    }

    public StubMachine? FindMachine(string key)
    {
        lock (Sync)
            return Machines.Values.FirstOrDefault(m => m.MachineId.Equals(key, StringComparison.OrdinalIgnoreCase)
                || (m.Alias.Length > 0 && m.Alias.Equals(key, StringComparison.OrdinalIgnoreCase))
                || (m.FriendlyId.Length > 0 && m.FriendlyId.Equals(key, StringComparison.OrdinalIgnoreCase)));
    }

    public EViewApiGroupDto EnsureGroup(StubAccount account, string name)
    {
        string clean = string.IsNullOrWhiteSpace(name) ? "All" : name.Trim();
        lock (Sync)
        {
            EViewApiGroupDto? group = account.Groups.FirstOrDefault(g => g.Name.Equals(clean, StringComparison.OrdinalIgnoreCase));
            if (group == null)
                account.Groups.Add(group = new EViewApiGroupDto { Id = nextId++, Name = clean });
            return group;
        }
    }

    public EViewApiPeerDto UpsertPeer(StubAccount account, EViewApiPeerUpsertRequest request)
    {
        lock (Sync)
        {
            EViewApiGroupDto group = account.Groups.FirstOrDefault(g => g.Id == request.GroupId) ?? EnsureGroup(account, request.GroupName);
            EViewApiPeerDto? peer = request.PeerId > 0 ? account.Peers.FirstOrDefault(p => p.Id == request.PeerId) : null;
            if (peer == null)
                account.Peers.Add(peer = new EViewApiPeerDto { Id = nextId++ });
            peer.MachineId = request.MachineId.Trim();
            peer.UserMachine = request.UserMachine.Trim();
            peer.OwnName = request.OwnName.Trim();
            peer.GroupId = group.Id;
            peer.GroupName = group.Name;
            peer.Merge = request.Merge;
            peer.AccessPassword = request.AccessPassword;
            return peer;
        }
    }

    /// <summary>Computers the account may see: its own and the ones it saved.</summary>
    public bool MayAccess(StubAccount account, StubMachine machine)
    {
        lock (Sync)
            return machine.Owner.Equals(account.Email, StringComparison.OrdinalIgnoreCase)
                || account.Peers.Any(p => p.MachineId.Equals(machine.MachineId, StringComparison.OrdinalIgnoreCase));
    }

    public string AssignFriendlyId(StubMachine machine)
    {
        string[] words = ["wolf", "lynx", "otter", "falcon", "heron", "maple", "cedar", "river", "amber", "comet"];
        lock (Sync)
        {
            while (machine.FriendlyId.Length == 0)
            {
                string candidate = words[RandomNumberGenerator.GetInt32(words.Length)] + RandomNumberGenerator.GetInt32(1, 100);
                if (Machines.Values.All(m => m.FriendlyId != candidate))
                    machine.FriendlyId = candidate;
            }
            return machine.FriendlyId;
        }
    }
}
