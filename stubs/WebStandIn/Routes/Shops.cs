// Stands in for the shops' product pages the restock monitor reads (Microsoft Store, My Nintendo Store, PlayStation,
// NVIDIA, Apple, Pop Mart, Pokémon Center): an HTML page per product of stubs/data/collectibles/products.csv, its
// stock and price marked up the way that shop does it (schema.org JSON-LD, product meta tags, or its page state's
// price and only its buy / sold-out button for the stock). Stock "in" and "out" are fixed; "rotates" is in stock in
// some hours and sold out in others, drawn from the product and the hour. A host listed as "blocked" (Best Buy) answers every page with a 403 bot wall, as the
// big retailers do to automated checks; an unknown product is the shop's 404 page.
using System.Security;

namespace WebStandIn.Routes;

public static class Shops
{
    public static void Register(Router r)
    {
        foreach (var host in Data.Csv("collectibles", "products.csv").Select(p => p["host"]).Distinct())
            r.Add(host, "GET", "/.*", (q, _) => Page(q));
    }

    static Response Page(Request q)
    {
        var rows = Data.Csv("collectibles", "products.csv").Where(p => p["host"] == q.Host.ToLowerInvariant()).ToList();
        if (rows.Any(p => p["stock"] == "blocked"))
            return Response.Text("<html><head><title>Access Denied</title></head><body><h1>Access Denied</h1><p>You don't have permission to access this page.</p></body></html>", "text/html; charset=utf-8", 403);
        if (rows.FirstOrDefault(p => p["path"].TrimEnd('/') == q.Path.TrimEnd('/')) is not { } p)
            return Response.Text("<html><head><title>Page not found</title></head><body><h1>We can't find that page</h1></body></html>", "text/html; charset=utf-8", 404);
        bool inStock = p["stock"] switch { "in" => true, "out" => false, _ => Prices.U("shop|" + p["path"] + "|" + DateTime.UtcNow.ToString("yyyyMMddHH")) < 0.4 };
        string name = SecurityElement.Escape(p["name"]), price = p["usd"];
        string head = p["markup"] switch
        {
            "jsonld" => $$$"""<script type="application/ld+json">{"@context":"https://schema.org","@type":"Product","name":"{{{name}}}","offers":{"@type":"Offer","priceCurrency":"USD","price":"{{{price}}}","availability":"https://schema.org/{{{(inStock ? "InStock" : "OutOfStock")}}}"}}</script>""",
            "meta" => $"""<meta property="og:title" content="{name}"><meta property="product:price:amount" content="{price}"><meta property="product:price:currency" content="USD"><meta property="product:availability" content="{(inStock ? "in stock" : "out of stock")}">""",
            _ => $$$"""<script>window.__STATE__={"product":{"title":"{{{name}}}","price":{{{price}}}}}</script>""",
        };
        string button = inStock ? """<button class="buy">Add to cart</button>""" : """<button class="buy" disabled>Out of stock</button>""";
        return Response.Text($"""<!DOCTYPE html><html><head><title>{name}</title>{head}</head><body><h1>{name}</h1><p class="price">${price}</p>{button}</body></html>""", "text/html; charset=utf-8");
    }
}
