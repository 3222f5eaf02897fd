#pragma warning disable CS8981 // the code calls it by this lower-case name
/// <summary>
/// The code's own string hider. The hidden strings stay hidden: this decodes nothing and
/// returns its first argument unchanged.
/// </summary>
public static class a
{
    public static string bnc(string s, int n) => s;
}
