/*
 * Tests pure rules from PelleTia.Core, with no files or network. These cover raffle validation and
 * money text, chapter policy checks and Lua encoding, and player character names and keys.
 * Raffle() gives a raffle that passes, and each case changes one field to hit one check.
 */
using PelleTia.Core;

namespace PelleTia.Tests;

public class CoreRuleTests
{
    /// <summary>
    /// OpensAt 1 and ClosesAt 2 are the smallest times that keep closing after opening; setting
    /// ClosesAt to 1 below breaks exactly that.
    /// </summary>
    private static RaffleData Raffle() => new()
    {
        Id = Guid.NewGuid(), GuildId = RaffleRules.AltaBexGuild, ChapterId = Guid.NewGuid(), Title = "Mount raffle",
        OpensAt = 1, ClosesAt = 2, Prizes = [new RafflePrize("Mount")]
    };

    [Fact]
    public void RaffleRulesReportTheFirstFailingCheck()
    {
        Assert.Equal("", RaffleRules.Validate(Raffle()));
        Assert.Equal("Choose a valid guild and scope/chapter.", RaffleRules.Validate(new RaffleData { Id = Guid.NewGuid(), GuildId = Guid.NewGuid(), Scope = "guild", ChapterId = Guid.NewGuid() }));
        // Both limits are positive, so this check also refuses a member limit of 6 above a total
        // of 5.
        var limits = Raffle(); limits.TotalLimit = 5; limits.MemberLimit = 6;
        Assert.StartsWith("Limits must be positive", RaffleRules.Validate(limits));
        var times = Raffle(); times.ClosesAt = 1;
        Assert.StartsWith("Closing time", RaffleRules.Validate(times));
        var deleted = Raffle(); deleted.Status = "deleted";
        Assert.Equal("Choose a supported lifecycle status.", RaffleRules.Validate(deleted));
        var noPrizes = Raffle(); noPrizes.Prizes = [];
        // An empty prize list fails unless legacyEmptyPrizes is passed, which lets the same raffle
        // through.
        Assert.StartsWith("Enter 1–25 prizes", RaffleRules.Validate(noPrizes));
        Assert.Equal("", RaffleRules.Validate(noPrizes, legacyEmptyPrizes: true));
        // A currency prize given only a name fails, so that kind needs more than a name.
        var currency = Raffle(); currency.Prizes = [new RafflePrize("Gold", Kind: "currency")];
        Assert.StartsWith("Each prize needs", RaffleRules.Validate(currency));
        // 1234567 copper splits as 123 gold, 45 silver and 67 copper, at 100 copper per silver and
        // 100 silver per gold.
        Assert.Equal("123g 45s 67c", RaffleRules.Money(1234567));
    }

    [Fact]
    public void ChapterPolicyValidationAndLuaEncoding()
    {
        // Revision 0, Minimum 979, a pipe in the announcement, realms that differ only in case and
        // rank key 20 each make this otherwise valid policy invalid.
        var policy = new ChapterPolicy { Revision = 1, Author = "Pelle", Ranks = new() { ["2"] = new ChapterRankRule(30, "Alt") } };
        Assert.True(policy.IsValid());
        Assert.False((policy with { Revision = 0 }).IsValid());
        Assert.False((policy with { Minimum = 979 }).IsValid());
        Assert.False((policy with { Announcement = "a|b" }).IsValid());
        Assert.False((policy with { OpenRealms = ["Silvermoon", "SILVERMOON"] }).IsValid());
        Assert.False((policy with { Ranks = new() { ["20"] = new ChapterRankRule(30) } }).IsValid());

        // Keys and field names are written as Lua decimal character escapes, and the text opens
        // with a header comment before the AltaBexChapterImports table.
        var lua = ChapterPolicyCodec.ToLua(new Dictionary<string, ChapterPolicy> { ["3:42"] = policy });
        Assert.StartsWith("-- Downloaded chapter rules; applied to matching guilds after /reload.\nAltaBexChapterImports = {[\"\\051\\058\\052\\050\"]={", lua);
        Assert.Contains("[\"\\114\\101\\118\\105\\115\\105\\111\\110\"]=1,", lua);
        // ToLua checks its input before writing: a key with region 6 or a policy with an empty
        // author throws instead of producing text.
        Assert.Throws<InvalidDataException>(() => ChapterPolicyCodec.ToLua(new Dictionary<string, ChapterPolicy> { ["6:42"] = policy }));
        Assert.Throws<InvalidDataException>(() => ChapterPolicyCodec.ToLua(new Dictionary<string, ChapterPolicy> { ["3:42"] = policy with { Author = "" } }));
    }

    [Fact]
    public void PlayerCharacterNamesAndKeys()
    {
        // Accented letters in names and hyphens in realms pass. A hyphen in a name, a ! in a
        // realm, or a 49-letter name fails.
        Assert.True(new PlayerCharacter("Thrall", "Argent Dawn").IsValid());
        Assert.True(new PlayerCharacter("Élise", "Azjol-Nerub").IsValid());
        Assert.False(new PlayerCharacter("Thr-all", "Argent Dawn").IsValid());
        Assert.False(new PlayerCharacter("Thrall", "Argent!Dawn").IsValid());
        Assert.False(new PlayerCharacter(new string('a', 49), "Argent Dawn").IsValid());
        // Key trims the name, lowercases both parts, drops the realm's space and joins them with a
        // hyphen. CharacterKey ignores case and treats an apostrophe or a hyphen in the realm
        // alike.
        Assert.Equal("thrall-argentdawn", new PlayerCharacter(" Thrall ", "Argent Dawn").Key);
        Assert.Equal(PlayerCharacter.CharacterKey("THRALL", "Argent'Dawn"), PlayerCharacter.CharacterKey("thrall", "argent-dawn"));
    }
}
