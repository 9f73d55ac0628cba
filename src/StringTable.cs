// Stand-in for the project's hidden string table (see README.md): it holds no text of the product.
// Each LoadStringNN() returns a neutral placeholder that only names its number.
namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Stand-in for the project's own strings, hidden behind LoadString17() and LoadString40() to LoadString117().
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// Used as a Guid format: the empty string selects the default format.
        /// </summary>
        internal static string LoadString17() { return string.Empty; }
        /// <summary>
        /// Each method from here on returns a constant text made of a hash sign and its own number.
        /// Every call gives the same string regardless of culture or thread, and any text built
        /// from it shows exactly that marker.
        /// </summary>
        internal static string LoadString40() { return "#40"; }
        internal static string LoadString41() { return "#41"; }
        internal static string LoadString42() { return "#42"; }
        internal static string LoadString43() { return "#43"; }
        internal static string LoadString44() { return "#44"; }
        internal static string LoadString45() { return "#45"; }
        internal static string LoadString46() { return "#46"; }
        internal static string LoadString47() { return "#47"; }
        internal static string LoadString48() { return "#48"; }
        internal static string LoadString49() { return "#49"; }
        internal static string LoadString50() { return "#50"; }
        internal static string LoadString51() { return "#51"; }
        internal static string LoadString52() { return "#52"; }
        internal static string LoadString53() { return "#53"; }
        internal static string LoadString54() { return "#54"; }
        internal static string LoadString55() { return "#55"; }
        /// <summary>
        /// The method takes no arguments and cannot fail or return null or an empty string, unlike
        /// LoadString17, which returns the empty string.
        /// </summary>
        internal static string LoadString56() { return "#56"; }
        internal static string LoadString57() { return "#57"; }
        internal static string LoadString58() { return "#58"; }
        internal static string LoadString59() { return "#59"; }
        internal static string LoadString60() { return "#60"; }
        internal static string LoadString61() { return "#61"; }
        internal static string LoadString62() { return "#62"; }
        internal static string LoadString63() { return "#63"; }
        internal static string LoadString64() { return "#64"; }
        internal static string LoadString65() { return "#65"; }
        internal static string LoadString66() { return "#66"; }
        internal static string LoadString67() { return "#67"; }
        internal static string LoadString68() { return "#68"; }
        internal static string LoadString69() { return "#69"; }
        internal static string LoadString70() { return "#70"; }
        internal static string LoadString71() { return "#71"; }
        internal static string LoadString72() { return "#72"; }
        internal static string LoadString73() { return "#73"; }
        internal static string LoadString74() { return "#74"; }
        internal static string LoadString75() { return "#75"; }
        /// <summary>
        /// Being a plain return of a string literal, the method allocates nothing per call:
        /// literals are interned, so repeated calls return the same instance.
        /// </summary>
        internal static string LoadString76() { return "#76"; }
        internal static string LoadString77() { return "#77"; }
        internal static string LoadString78() { return "#78"; }
        internal static string LoadString79() { return "#79"; }
        internal static string LoadString80() { return "#80"; }
        internal static string LoadString81() { return "#81"; }
        internal static string LoadString82() { return "#82"; }
        internal static string LoadString83() { return "#83"; }
        internal static string LoadString84() { return "#84"; }
        internal static string LoadString85() { return "#85"; }
        internal static string LoadString86() { return "#86"; }
        internal static string LoadString87() { return "#87"; }
        internal static string LoadString88() { return "#88"; }
        internal static string LoadString89() { return "#89"; }
        internal static string LoadString90() { return "#90"; }
        internal static string LoadString91() { return "#91"; }
        internal static string LoadString92() { return "#92"; }
        internal static string LoadString93() { return "#93"; }
        internal static string LoadString94() { return "#94"; }
        internal static string LoadString95() { return "#95"; }
        /// <summary>
        /// The texts differ only in their digits, so an ordinal comparison of a result tells which
        /// method produced it.
        /// </summary>
        internal static string LoadString96() { return "#96"; }
        internal static string LoadString97() { return "#97"; }
        internal static string LoadString98() { return "#98"; }
        internal static string LoadString99() { return "#99"; }
        internal static string LoadString100() { return "#100"; }
        internal static string LoadString101() { return "#101"; }
        internal static string LoadString102() { return "#102"; }
        internal static string LoadString103() { return "#103"; }
        internal static string LoadString104() { return "#104"; }
        internal static string LoadString105() { return "#105"; }
        internal static string LoadString106() { return "#106"; }
        internal static string LoadString107() { return "#107"; }
        internal static string LoadString108() { return "#108"; }
        internal static string LoadString109() { return "#109"; }
        internal static string LoadString110() { return "#110"; }
        internal static string LoadString111() { return "#111"; }
        internal static string LoadString112() { return "#112"; }
        internal static string LoadString113() { return "#113"; }
        internal static string LoadString114() { return "#114"; }
        internal static string LoadString115() { return "#115"; }
        internal static string LoadString116() { return "#116"; }
        /// <summary>
        /// This ends the numbered run: each number from 40 to 117 has exactly one method, 78 in
        /// all, with no gaps.
        /// </summary>
        internal static string LoadString117() { return "#117"; }
    }
}
