/*
 * Creates or updates three camera entries, matched by name, all using the same URL, each showing
 * one row (index 0 to 2) of a one-column, three-row crop, then saves the settings.
 */
using System.Linq;

namespace CalsaLor
{
public static class V380Setup
{
    public static void Apply(Settings config, string url)
    {
        string[] names = { "oben", "Mitte", "unten" };
        for (int i = 0; i < 3; i++)
        {
            Camera c = config.Cameras.FirstOrDefault(x => x.Name.StartsWith("Halle Eingang") && x.Name.Contains(names[i]));
            if (c == null) { c = new Camera(); config.Cameras.Add(c); }
            c.Name = "Halle Eingang · " + names[i];
            c.Kind = "V380";
            c.Url = url;
            c.CropColumns = 1;
            c.CropRows = 3;
            c.CropIndex = i;
        }
        Store.Save(config);
    }
}
}
