/*
 * Asks an update web service for an alias name: it sends a GET to wsUpdate/AliasName under the
 * given host or the client's BaseAddress, reads the body as XML and returns the text of its first
 * element. The blocking overload waits on the async one.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GARMEREL.Update.Apis
{
    public static class WsUpdate
    {
        public static string GetAliasName(this HttpClient client, Uri host = null)
        {
            return GetAliasNameAsync(client, host).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static async Task<string> GetAliasNameAsync(this HttpClient client, Uri host = null)
        {
            if (client.BaseAddress == null && host == null)
            {
                throw new InvalidOperationException("O BaseAddress do HttpClient ou o host da requisição devem ser informados");
            }

            var addr = host == null
                ? new Uri(client.BaseAddress, "wsUpdate/AliasName")
                : new Uri(host, "wsUpdate/AliasName");

            var response = await client.GetAsync(addr).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                string responseData = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A blank body counts as no alias and yields null, not an error; malformed XML
                // throws in the parse below.
                if (string.IsNullOrWhiteSpace(responseData))
                    return null;

                XDocument xml = XDocument.Parse(responseData);

                XElement node = xml.FirstNode as XElement;

                if (node != null)
                {
                    return node.Value;
                }
                else
                {
                    throw new Exception("Não foi possivel fazer o parsing do retorno do host contendo o nome do alias");
                }
            }
            else
            {
                throw new Exception("Não foi possivel se comunicar com o host para capturar o alias no endereço " + addr.AbsoluteUri);
            }
        }
    }
}
