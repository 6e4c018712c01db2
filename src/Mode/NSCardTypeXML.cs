/*
 * Plain holder that pairs a port number with an equipment name and model id.
 */
namespace SI.MarsProxy.Mode
{
    public class NSCardTypeXML
    {
       public int ProtNumber { get; set; }

       public string EqumentName { get; set; }
    public string EqumentModelId { get; set; }

    }
}
