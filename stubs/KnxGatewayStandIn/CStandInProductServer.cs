// Stand-in für den Produktserver des Herstellers (hier nicht erreichbar): GET products/<Hersteller>/<Bestellnummer>
// liefert Produktname und Name der Updatedatei aus der Produktliste, GET files/<Name> die Datei aus dem Ordner.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace NKnxGatewayStandIn
{
    public class CStandInProductServer : IDisposable
    {
        private readonly HttpListener mcListener = new();
        private readonly String[][] maProducts;
        private readonly String mzFolder;

        // Produktliste: Hersteller;Bestellnummer;Produktname;Updatedatei
        public CStandInProductServer(String zPrefix, String zProductList, String zFolder)
        {
            maProducts = File.ReadLines(zProductList).Skip(1).Select(l => l.Split(';')).ToArray();
            mzFolder = zFolder;
            mcListener.Prefixes.Add(zPrefix);
            mcListener.Start();
            _ = xfnServe();
        }

        private async Task xfnServe()
        {
            while (true)
            {
                HttpListenerContext cContext;
                try
                {
                    cContext = await mcListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                String[] aPath = cContext.Request.Url!.AbsolutePath.Trim('/').Split('/');
                byte[]? aBody = null;
                if (aPath is ["products", String zManufacturer, String zOrderNumber] && maProducts.FirstOrDefault(p => p[0] == zManufacturer && p[1] == zOrderNumber) is String[] aProduct)
                {
                    aBody = Encoding.UTF8.GetBytes(aProduct[2] + "\n" + aProduct[3]);
                }
                else if (aPath is ["files", String zName] && File.Exists(Path.Combine(mzFolder, Path.GetFileName(zName))))
                {
                    aBody = File.ReadAllBytes(Path.Combine(mzFolder, Path.GetFileName(zName)));
                }

                cContext.Response.StatusCode = aBody is null ? 404 : 200;
                await cContext.Response.OutputStream.WriteAsync(aBody ?? []);
                cContext.Response.Close();
            }
        }

        public void Dispose()
        {
            mcListener.Close();
        }
    }
}
