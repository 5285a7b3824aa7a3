// Stand-in for the outside HTTP servers that RennoLio talks to, for running and testing it here:
// the channel managers, answered from the bookings file it is given (an OTA_FetchBookingsRQ for
// STH/STMX hotels, a SOAP OTA_ReadRQ for STM hotels), and the hotel system's receiver at
// /receiver/, which keeps each body it gets as a numbered file in the given folder.
// Usage: ChannelManagerStandIn <port> <bookings file> <receiver folder>
using System.Net;
using System.Text;
using System.Xml.Linq;

int port = int.Parse(args[0]);
List<Booking> bookings = File.ReadAllLines(args[1]).Where(line => line.Trim() != "" && !line.StartsWith('#'))
    .Select(line => line.Split(',')).Select(f => new Booking(f[0], f[1], f[2], f[3], f[4], f[5], f[6])).ToList();
string received = Directory.CreateDirectory(args[2]).FullName;
var delivered = new HashSet<Booking>();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ota = "http://www.opentravel.org/OTA/2003/05";

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Channel-manager and receiver stand-in on http://127.0.0.1:{port}/, receiver folder {received}");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
    string reply;
    try
    {
        reply = Answer(context.Request.Url.AbsolutePath, body);
    }
    catch (Exception e)
    {
        context.Response.StatusCode = 400;
        reply = e.Message;
    }
    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.ContentType = "text/xml; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

string Answer(string path, string body)
{
    if (path.StartsWith("/receiver"))
    {
        File.WriteAllText(Path.Combine(received, (Directory.GetFiles(received).Length + 1).ToString("D4") + ".xml"), body);
        return "";
    }
    XElement request = XElement.Parse(body);
    if (request.Name.LocalName == "OTA_FetchBookingsRQ")
    {
        // The bookings after LastBookingReceived, else the newest one.
        XElement location = request.Element("Location");
        List<Booking> ofHotel = bookings.Where(b => b.Hotel == (string)location.Attribute("LocationId")).ToList();
        XElement last = location.Element("LastBookingReceived");
        IEnumerable<Booking> answer = last == null ? ofHotel.TakeLast(1)
            : ofHotel.Skip(ofHotel.FindIndex(b => b.UniqueId == (string)last.Attribute("UniqueId")) + 1);
        return new XElement("OTA_FetchBookingsRS", new XElement("Bookings", answer.Select(b => b.ToXml(XNamespace.None)))).ToString();
    }
    // OTA_ReadRQ: the undelivered bookings of the hotel and status, which then count as delivered.
    XElement read = request.Descendants(ota + "OTA_ReadRQ").Single();
    string hotel = (string)read.Descendants(ota + "HotelReadRequest").Single().Attribute("HotelCode");
    string status = (string)read.Descendants(ota + "SelectionCriteria").SingleOrDefault()?.Attribute("ResStatus");
    List<Booking> undelivered = bookings.Where(b => b.Hotel == hotel && (status == null || b.Status == status) && !delivered.Contains(b)).ToList();
    delivered.UnionWith(undelivered);
    var response = new XElement(ota + "OTA_ResRetrieveRS", new XAttribute("EchoToken", (string)read.Attribute("EchoToken") ?? ""), new XElement(ota + "Success"));
    if (undelivered.Count > 0)
        response.Add(new XElement(ota + "ReservationsList", undelivered.Select(b => b.ToXml(ota))));
    return new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", response)).ToString();
}

record Booking(string Hotel, string UniqueId, string Status, string Guest, string Arrival, string Departure, string RoomType)
{
    public XElement ToXml(XNamespace ns) => new(ns + "HotelReservation", new XAttribute("ResStatus", Status),
        new XElement(ns + "UniqueID", new XAttribute("ID", UniqueId)),
        new XElement(ns + "RoomStay", new XAttribute("RoomTypeCode", RoomType), new XAttribute("Start", Arrival), new XAttribute("End", Departure)),
        new XElement(ns + "Guest", Guest));
}
