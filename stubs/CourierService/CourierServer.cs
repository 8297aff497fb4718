// Stand-in for the Broniboy courier service's HTTP API, as the plug-in's ApiClient calls it, and for
// the geocoder that ApiClient.GetCoordinate asks; plus one control call of its own that stands for
// the couriers' side. It keeps its orders in memory and listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace CourierService
{
    public class CourierServer : IDisposable
    {
        public const string ApiBase = "/v1.0b2b/";
        public const string GeocoderPath = "/maps/api/geocode/json";
        public const string ControlPath = "/control/orders/";

        private static readonly string[] States = { "accepted", "on_way", "finished", "canceled" };
        private static readonly string[] CourierStates = { "courier-not-assigned", "courier-assigned", "courier-accepted", "courier-arrived" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly List<JsonObject> _orders = new List<JsonObject>();
        private int _lastNumber;

        public CourierServer(int port, string token)
        {
            _token = token;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                int status;
                JsonNode body;
                try
                {
                    (status, body) = Handle(context.Request);
                }
                catch (Exception e)
                {
                    (status, body) = (500, ErrorBody(500, e.Message));
                }
                try
                {
                    Write(context.Response, status, body);
                }
                catch (Exception)
                {
                    // the client has gone; serve the next one
                }
            }
        }

        private (int, JsonNode) Handle(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            lock (_orders)
            {
                if (path == GeocoderPath && request.HttpMethod == "GET")
                {
                    return (200, Geocode(query["address"]));
                }
                if (path.StartsWith(ControlPath) && request.HttpMethod == "POST")
                {
                    query.Add(HttpUtility.ParseQueryString(ReadBody(request)));
                    return Control(path.Substring(ControlPath.Length), query);
                }
                if (!path.StartsWith(ApiBase))
                {
                    return (404, ErrorBody(404, "not found"));
                }
                if (request.Headers["X-App-Token"] != _token)
                {
                    return (401, ErrorBody(401, "invalid app token"));
                }
                var route = path.Substring(ApiBase.Length).Trim('/');
                var parts = route.Split('/');
                if (route == "orders" && request.HttpMethod == "GET")
                {
                    return (200, ListOrders(query));
                }
                if (request.HttpMethod == "POST" && (route == "orders/verify" || route == "orders/create"))
                {
                    var body = JsonNode.Parse(ReadBody(request)) as JsonObject;
                    return Place(body, store: route == "orders/create");
                }
                if (request.HttpMethod == "POST" && parts.Length == 3 && parts[0] == "orders" && parts[2] == "cancel")
                {
                    return Cancel(parts[1]);
                }
                return (404, ErrorBody(404, "not found"));
            }
        }

        private static string ReadBody(HttpListenerRequest request) =>
            new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

        private JsonNode ListOrders(NameValueCollection query)
        {
            int limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : 100;
            int offset = int.TryParse(query["offset"], out var o) && o > 0 ? o : 0;
            var page = new JsonArray(_orders.Skip(offset).Take(limit).Select(x => x.DeepClone()).ToArray());
            string next = offset + limit < _orders.Count ? $"orders?limit={limit}&offset={offset + limit}" : null;
            return new JsonObject
            {
                ["success"] = true,
                ["status_code"] = 200,
                ["data"] = page,
                ["meta"] = new JsonObject { ["next"] = next }
            };
        }

        private (int, JsonNode) Place(JsonObject body, bool store)
        {
            var missing = new List<string>();
            var pickup = body?["pickup"]?["address"];
            if (Coordinate(pickup, "latitude") == null || Coordinate(pickup, "longitude") == null)
            {
                missing.Add("pickup.address.latitude/longitude");
            }
            var dropOffs = body?["drop_off"] as JsonArray;
            if (dropOffs == null || dropOffs.Count == 0)
            {
                missing.Add("drop_off");
            }
            for (int i = 0; dropOffs != null && i < dropOffs.Count; i++)
            {
                var address = dropOffs[i]?["address"];
                if (Coordinate(address, "latitude") == null || Coordinate(address, "longitude") == null)
                {
                    missing.Add($"drop_off[{i}].address.latitude/longitude");
                }
                if (string.IsNullOrWhiteSpace((string)dropOffs[i]?["client_phone"]))
                {
                    missing.Add($"drop_off[{i}].client_phone");
                }
                if (!(dropOffs[i]?["items"] is JsonArray items) || items.Count == 0)
                {
                    missing.Add($"drop_off[{i}].items");
                }
            }
            if (missing.Count > 0)
            {
                return (422, ErrorBody(422, "required: " + string.Join(", ", missing)));
            }

            double km = dropOffs.Sum(d => DistanceKm(
                Coordinate(pickup, "latitude").Value, Coordinate(pickup, "longitude").Value,
                Coordinate(d["address"], "latitude").Value, Coordinate(d["address"], "longitude").Value));
            decimal price = Math.Round(150m + 30m * (decimal)km, 2);

            var order = (JsonObject)body.DeepClone();
            order["price"] = price;
            order["final_price"] = price;
            order["state"] = "accepted";
            order["courier_state"] = "courier-not-assigned";
            order["couriers"] = new JsonArray();
            if (store)
            {
                order["id"] = Guid.NewGuid().ToString();
                order["number"] = ++_lastNumber;
                order["pickup"]["time"] = (string)order["pickup"]["estimated_time"] ?? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK");
                _orders.Add(order);
                Console.WriteLine($"order {order["number"]} created, id {order["id"]}, price {price}");
            }
            // create answers in an envelope, verify with the priced order alone, as ApiClient reads them
            return (200, store ? new JsonObject { ["success"] = true, ["status_code"] = 200, ["data"] = order.DeepClone() } : order);
        }

        private (int, JsonNode) Cancel(string id)
        {
            var order = _orders.FirstOrDefault(o => (string)o["id"] == id);
            if (order == null)
            {
                return (404, ErrorBody(404, $"order {id} not found"));
            }
            switch ((string)order["state"])
            {
                case "finished":
                    return (409, ErrorBody(409, "order is finished and cannot be canceled"));
                case "canceled":
                    return (409, ErrorBody(409, "order is already canceled"));
            }
            order["state"] = "canceled";
            Console.WriteLine($"order {order["number"]} canceled by the client");
            return (200, JsonValue.Create("canceled"));
        }

        /// <summary>
        /// The couriers' side: POST /control/orders/{id or number} with the form fields (or query) state,
        /// courier_state and courier (the courier's name), each optional.
        /// </summary>
        private (int, JsonNode) Control(string key, NameValueCollection query)
        {
            var order = _orders.FirstOrDefault(o => (string)o["id"] == key || o["number"].ToString() == key);
            if (order == null)
            {
                return (404, ErrorBody(404, $"order {key} not found"));
            }
            string state = query["state"], courierState = query["courier_state"], courier = query["courier"];
            if (state != null && !States.Contains(state) || courierState != null && !CourierStates.Contains(courierState))
            {
                return (422, ErrorBody(422, $"state is one of {string.Join(", ", States)}; courier_state one of {string.Join(", ", CourierStates)}"));
            }
            if (state != null) order["state"] = state;
            if (courierState != null) order["courier_state"] = courierState;
            if (courier != null)
            {
                order["couriers"] = new JsonArray(new JsonObject
                {
                    ["name"] = courier,
                    ["location"] = new JsonObject { ["latitude"] = order["pickup"]["address"]["latitude"]?.DeepClone(), ["longitude"] = order["pickup"]["address"]["longitude"]?.DeepClone() }
                });
            }
            Console.WriteLine($"order {order["number"]}: state {order["state"]}, courier state {order["courier_state"]}");
            return (200, new JsonObject { ["success"] = true, ["status_code"] = 200, ["data"] = order.DeepClone() });
        }

        /// <summary>
        /// Reads "г.City ул.Street д.House"; the same text always gives the same point near the city.
        /// </summary>
        private static JsonNode Geocode(string address)
        {
            string text = (address ?? string.Empty).Trim();
            int street = text.IndexOf("ул.", StringComparison.Ordinal);
            int house = text.LastIndexOf("д.", StringComparison.Ordinal);
            bool complete = text.StartsWith("г.") && street > 0 && house > street &&
                            text.Substring(2, street - 2).Trim().Length > 0 &&
                            text.Substring(street + 3, house - street - 3).Trim().Length > 0 &&
                            text.Substring(house + 2).Trim().Length > 0;
            if (!complete)
            {
                return new JsonObject { ["results"] = new JsonArray(), ["status"] = "ZERO_RESULTS" };
            }
            // Coordinates come from a SHA-256 hash of the lowercased address, scaled into a fixed
            // box, not from map data. Any text of the form г./ул./д. with non-empty parts
            // therefore gets status OK and the same point every time, even if no such place
            // exists, and no key is asked for. A real geocoder looks places up and needs a key.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
            double lat = 53.15 + BitConverter.ToUInt32(hash, 0) / (double)uint.MaxValue * 0.15;
            double lng = 50.05 + BitConverter.ToUInt32(hash, 4) / (double)uint.MaxValue * 0.25;
            var location = new JsonObject { ["lat"] = Math.Round(lat, 6), ["lng"] = Math.Round(lng, 6) };
            return new JsonObject
            {
                ["results"] = new JsonArray(new JsonObject { ["geometry"] = new JsonObject { ["location"] = location } }),
                ["status"] = "OK"
            };
        }

        private static double? Coordinate(JsonNode address, string name)
        {
            var value = address?[name];
            return value == null ? null : (double)value;
        }

        private static double DistanceKm(double lat1, double lng1, double lat2, double lng2)
        {
            const double rad = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * rad / 2), 2) +
                       Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin((lng2 - lng1) * rad / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(a));
        }

        private static JsonNode ErrorBody(int code, string message) => new JsonObject
        {
            ["success"] = false,
            ["status_code"] = code,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        };

        private static void Write(HttpListenerResponse response, int status, JsonNode body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
