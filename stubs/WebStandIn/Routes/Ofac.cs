// Stands in for Treasury's OFAC list download, https://www.treasury.gov/ofac/downloads/sdn.csv:
// the Specially Designated Nationals list in its CSV layout (no header; ent_num, name, type,
// program, ... remarks; "-0-" for empty). stubs/data/ofac/sdn.csv is a few entries of that list,
// some with "Digital Currency Address" remarks; a file download is sent as it is.
namespace WebStandIn.Routes;

public static class Ofac
{
    public static void Register(Router r) =>
        r.Add("www.treasury.gov", "GET", "/ofac/downloads/sdn\\.csv", (_, _) => Response.Text(Data.Text("ofac", "sdn.csv"), "text/csv"));
}
