/*
 * Builds a four-part hyphenated name by picking one word uniformly from each of four fixed 30-word
 * lists, which gives 30^4 = 810,000 possible names.
 */
namespace MetaFOAM;

/// <summary>
/// Generates <c>adjective-animal-place-noun</c> names (e.g. <c>cozy-otter-house-lantern</c>)
/// from all-lowercase word lists. Thread-safe (<see cref="Random.Shared"/>).
/// </summary>
public static class RandomName
{
    /// <summary>
    /// Every list must stay non-empty: Next(0) returns 0, and indexing an empty array would throw.
    /// </summary>
    static readonly string[] Adjectives =
    {
        "brave","calm","clever","cozy","eager","fancy","gentle","happy","jolly","keen",
        "lively","merry","nimble","polite","quiet","rapid","shiny","sturdy","sunny","swift",
        "tidy","warm","wise","witty","bold","bright","crisp","fresh","mellow","snug"
    };

    static readonly string[] Animals =
    {
        "otter","giraffe","octopus","panda","falcon","heron","lynx","marmot","narwhal","ocelot",
        "puffin","quokka","raccoon","salmon","tapir","urchin","viper","walrus","yak","zebra",
        "badger","cobra","dingo","egret","ferret","gecko","ibis","jackal","koala","lemur"
    };

    static readonly string[] Places =
    {
        "house","canyon","harbor","meadow","summit","lagoon","orchard","plateau","ridge","valley",
        "grove","cove","delta","fjord","glade","knoll","mesa","oasis","prairie","quay",
        "reef","steppe","tundra","atoll","bay","dune","isle","marsh","vale","wharf"
    };

    static readonly string[] Nouns =
    {
        "lantern","anchor","compass","beacon","kettle","ladder","mirror","paddle","quill","rocket",
        "satchel","thimble","umbrella","violin","whistle","anvil","basket","candle","drum","ember",
        "feather","goblet","hammer","ink","kite","lens","marble","needle","orb","prism"
    };

    public static string Generate()
    {
        // Random.Shared may be called from many threads at once. Nothing here tracks earlier
        // results, so two calls can return the same name.
        var r = Random.Shared;
        return $"{Adjectives[r.Next(Adjectives.Length)]}-{Animals[r.Next(Animals.Length)]}-{Places[r.Next(Places.Length)]}-{Nouns[r.Next(Nouns.Length)]}";
    }
}
