/*
 * Checks raffle and lottery definitions and formats copper amounts as gold, silver and copper.
 * Validate runs its checks in a fixed order and returns the message of the first one that fails,
 * or an empty string when every check passes. RaffleData is the mutable form it checks, and
 * RafflePrize holds one prize entry. RaffleScope pairs a guild and chapter with a name and game
 * version.
 */
namespace PelleTia.Core;
public static class RaffleRules
{
    public static readonly Guid AltaBexGuild = Guid.Parse("73381d3a-49ce-4df8-930e-2103c270f005");
    public static readonly string[] Statuses = ["draft", "active", "closed", "drawn", "completed", "cancelled", "archived", "deleted"];
    /// <summary>
    /// Integer division splits the amount, so 1234567 copper gives 123g, then 4567 / 100 = 45s,
    /// then 67c.
    /// </summary>
    public static string Money(long copper) => $"{copper / 10000}g {copper % 10000 / 100}s {copper % 100}c";
    public static string Validate(RaffleData d, bool legacyEmptyPrizes = false)
    {
        // Scope and chapter must agree: "chapter" needs a non-empty ChapterId and "guild" needs an
        // empty one. Any other scope fails.
        if (d.Id==Guid.Empty || d.GuildId==Guid.Empty || d.Scope!="guild" && d.Scope!="chapter" || (d.Scope=="chapter" ? d.ChapterId==Guid.Empty : d.ChapterId!=Guid.Empty)) return "Choose a valid guild and scope/chapter.";
        if (d.Kind!="raffle" && d.Kind!="lottery") return "Choose raffle or lottery.";
        if (string.IsNullOrWhiteSpace(d.Title)||d.Title.Length>120 || (d.Description?.Length??0)>8000) return "Enter a title (up to 120 characters) and rules (up to 8000).";
        if (d.TicketPriceCopper<0||d.TicketPriceCopper>1_000_000_000_000L) return "Ticket price must be whole copper from 0 to 1,000,000,000,000.";
        // A null limit means unlimited and passes, because null never matches is<1. When both
        // limits are set, a TotalLimit of 10 with a MemberLimit of 12 is rejected.
        if (d.TotalLimit is<1 || d.MemberLimit is<1 || (d.TotalLimit is {} a && d.MemberLimit is {} m && m>a)) return "Limits must be positive whole numbers, or blank for unlimited; the member limit cannot exceed the total.";
        if (d.OpensAt<=0||d.ClosesAt<=d.OpensAt||d.ClosesAt>253402300799) return "Closing time must be after opening time (UTC).";
        // "deleted" appears in Statuses but is refused here.
        if (!Statuses.Contains(d.Status) || d.Status=="deleted") return "Choose a supported lifecycle status.";
        if (d.GiveawayEveryTickets<0) return "Giveaway interval must be zero or a positive whole number.";
        // legacyEmptyPrizes lowers the minimum to zero prizes. Draw orders must all differ, so
        // orders 1, 2, 2 fail.
        if (d.Prizes is null || d.Prizes.Count<(legacyEmptyPrizes?0:1) || d.Prizes.Count>25 || d.Prizes.Any(p=>p is null) || d.Prizes.Select(p=>p.Order).Distinct().Count()!=d.Prizes.Count) return "Enter 1–25 prizes with unique draw orders.";
        foreach (var p in d.Prizes) {
            if (p is null || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length>160 || (p.Description?.Length??0)>2000 || p.Quantity is <1 or >1_000_000 || p.Order<1) return "Each prize needs a name, positive quantity/order, and valid item or integer currency details.";
            // Currency prizes need non-zero Copper, and item prizes need a positive ItemId. Custom
            // prizes need neither.
            if ((p.Kind!="custom" && p.Kind!="item" && p.Kind!="currency") || p.Copper<0 || p.Copper>1_000_000_000_000L || p.Kind=="currency" && p.Copper==0 || p.Kind=="item" && p.ItemId is null or <=0 || (p.ItemLink?.Length??0)>1000) return "Each prize needs a name, positive quantity/order, and valid item or integer currency details.";
        }
        return "";
    }
}
public sealed record RafflePrize(string Name,int Quantity=1,int Order=1,string Description="",string Kind="custom",long Copper=0,int? ItemId=null,string ItemLink="");
/// <summary>
/// With its defaults, Id, GuildId, ChapterId and Title are empty, so a new instance fails Validate
/// until they are set.
/// </summary>
public sealed class RaffleData {
    public Guid Id{get;set;} public Guid GuildId{get;set;} public Guid ChapterId{get;set;} public string Scope{get;set;}="chapter";
    public string Kind{get;set;}="raffle"; public string Title{get;set;}=""; public string Description{get;set;}="";
    public List<RafflePrize> Prizes{get;set;}=[];
    public string Status{get;set;}="draft"; public long TicketPriceCopper{get;set;} public int? TotalLimit{get;set;} public int? MemberLimit{get;set;}
    public int GiveawayEveryTickets{get;set;} public long OpensAt{get;set;} public long ClosesAt{get;set;}
    public string CreatedBy{get;set;}=""; public string UpdatedBy{get;set;}=""; public long Version{get;set;} public long CreatedAt{get;set;} public long UpdatedAt{get;set;}
    public int Allocated{get;set;} public int Confirmed{get;set;} public bool CanManage{get;set;} public bool Protected{get;set;}
    public string ChapterName{get;set;}=""; public string GameVersion{get;set;}="all";
}
public sealed record RaffleScope(Guid GuildId,Guid ChapterId,string Scope,string Name,string GameVersion,bool CanManage,string GuildClubKey="");
