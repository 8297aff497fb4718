/*
 * Wraps the courier service's HTTP API behind one shared client. Every public call goes through
 * ApiRequest, which sends a GET or a JSON POST, logs the request and the reply, and returns the
 * deserialized body on success or the raw reply text through an out parameter otherwise.
 * CreateOrder, VerifyOrder and CancelOrder parse that text into an ErrorMessageDto for the caller,
 * while GetCoordinate and GetOrders log it and return null. GetOrders follows paging links until
 * none remain, and CheckValidConfig reuses it as a connection and credentials test. All calls
 * block on the task result, so the caller's thread waits up to the one-minute timeout.
 */
using LormeDor.Front.Broniboy.Api.DTOs;
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using LormeDor.Front.Broniboy.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace LormeDor.Front.Broniboy
{
    public class ApiClient
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this value is already set when
        /// BaseAddress is built from it; a malformed setting makes the Uri constructor throw on the
        /// first read of Instance.
        /// </summary>
        readonly string _serverAddress = Properties.AppSettings.Default.BroniboyUrl;

        static ApiClient _instance;

        // Static для невозможности создания объекта нового типа!
        public static ApiClient Instance
        {
            // Created lazily on the first read, after which every caller shares one HttpClient,
            // its base address and its token header; assigning through the setter replaces the
            // shared client for all later calls.
            get => _instance ?? (_instance = new ApiClient());

            set => _instance = value;
        }
        private readonly HttpClient _httpClient;

        static string SerializeObject(object objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize);
        }
        private ApiClient()
        {
            var handler = new HttpClientHandler();

            // Relative endpoints such as orders/create resolve against BaseAddress, while absolute
            // URLs, as used for geocoding and possibly for paging links, replace it.
            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_serverAddress),
                Timeout = TimeSpan.FromMinutes(1)
            };
            // Added once to the default headers, so every request sent through this client carries
            // it without per-call setup.
            _httpClient.DefaultRequestHeaders.Add("X-App-Token", Properties.AppSettings.Default.Token);
        }
        /// <summary>
        /// Returns the deserialized body only for a success status, and then errorMessage is empty;
        /// any other status returns default(T) with errorMessage holding the raw reply, so callers
        /// test errorMessage rather than the result.
        /// </summary>
        public T ApiRequest<T>(string endpoint, string method, out string errorMessage, object body = null)
        {
            HttpResponseMessage response = null;

            var responseContent = string.Empty;

            try
            {
                PluginContext.Log.Info($"REQUEST - {method}: {endpoint}");

                switch (method)
                {
                    case "POST":
                        {
                            // Null properties are dropped, so unset DTO fields do not appear in
                            // the JSON, and reference loops are skipped instead of throwing.
                            var bodyString = JsonConvert.SerializeObject(body, Formatting.Indented,
                                new JsonSerializerSettings
                                {
                                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                    NullValueHandling = NullValueHandling.Ignore
                                });

                            PluginContext.Log.Info("JSON: " + bodyString);


                            var content = new StringContent(bodyString, Encoding.UTF8, "application/json");

                            response = _httpClient.PostAsync(endpoint, content).Result;
                            break;
                        }
                    case "GET":
                        response = _httpClient.GetAsync(endpoint).Result;
                        break;
                }

                // A 308 reply is turned into a WebException, which the general catch below logs
                // and rethrows to the caller.
                if (response.StatusCode == HttpStatusCode.PermanentRedirect)
                {
                    throw new WebException("Неверно указан протокол в конфигурационном файле плагина, проверьте правильность ввода http|https!", WebExceptionStatus.ProtocolError);
                }

                responseContent = response.Content.ReadAsStringAsync().Result;

                PluginContext.Log.Info($"RESPONCE - {method}: {endpoint}" +
                                       "\n" +
                                       responseContent); //Важно тут прилетает ответ

                // Example: a 422 reply with a JSON error body skips this branch, returns
                // default(T) and hands that body to the caller as errorMessage.
                if (responseContent != null && response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Info($"Request completed successfully with status code {response.StatusCode}");

                    errorMessage = string.Empty;

                    return JsonConvert.DeserializeObject<T>(responseContent);
                }

                errorMessage = responseContent;

                return default(T);
            }
            catch (HttpRequestException ex)
            {
                // A transport failure is logged but not rethrown; execution falls through to build
                // errorMessage from the status code and any content read so far.
                PluginContext.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
            }

            errorMessage = $"Status code: {response.StatusCode}\nMessage:{responseContent}";

            return default(T);
        }
        public ResponceOrderCreateDto CreateOrder(BroniboyOrderDto deliveryOrder, out ErrorMessageDto error)
        {
            try
            {
                error = null;

                var response = ApiRequest<ResponceOrderCreateDto>(
                    endpoint: "orders/create",
                    method: "POST",
                    out var errorMessage,
                    body: deliveryOrder);

                // A non-empty errorMessage is the raw error body from ApiRequest; it is parsed as
                // ErrorMessageDto so the caller gets structured details, and a body that is not
                // valid JSON makes the deserializer throw into the catch below.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    error = JsonConvert.DeserializeObject<ErrorMessageDto>(errorMessage);
                }

                // When there is no response, the error text is logged and null is returned; the
                // error out parameter has already been filled above.
                if (response != null)
                {
                    PluginContext.Log.Info($"Order was created in Broniboy! + {Environment.NewLine}{SerializeObject(response)}");

                    return response;
                }

                PluginContext.Log.Error(errorMessage);

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);

                throw;
            }

            return null;
        }
        /// <summary>
        /// Same flow as CreateOrder with the same body, posted to orders/verify and read back as
        /// RequestOrderCreateDto.
        /// </summary>
        public RequestOrderCreateDto VerifyOrder(BroniboyOrderDto deliveryOrder, out ErrorMessageDto error)
        {
            try
            {
                error = null;

                var response = ApiRequest<RequestOrderCreateDto>(
                    endpoint: "orders/verify",
                    method: "POST",
                    out var errorMessage,
                    body: deliveryOrder);

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    error = JsonConvert.DeserializeObject<ErrorMessageDto>(errorMessage);
                }

                if (response != null)
                {
                    PluginContext.Log.Info($"Order was verify in Broniboy! + {Environment.NewLine}{SerializeObject(response)}");

                    return response;
                }

                PluginContext.Log.Error(errorMessage);

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);

                throw;
            }

            return null;
        }
        /// <summary>
        /// With a null address the geocoding query is built from the City, Street and House
        /// settings, otherwise from the client's address fields; every failure, exceptions
        /// included, is logged and yields null, so this method never throws.
        /// </summary>
        public GoogleMapsRequestDto GetCoordinate(AddressDto clientAdress)
        {
            try
            {
                var response = clientAdress == null ?

                ApiRequest<GoogleMapsRequestDto>(
                    endpoint: $"{AppSettings.Default.GoogleMapsUrl}?address=г.{Uri.EscapeDataString(AppSettings.Default.City)}+ул.{Uri.EscapeDataString(AppSettings.Default.Street)}+д.{Uri.EscapeDataString(AppSettings.Default.House)}&key=YOUR_GOOGLE_MAPS_API_KEY",
                    method: "GET",
                    out var errorMessage,
                    body: null) :

                ApiRequest<GoogleMapsRequestDto>(
                    endpoint: $"{AppSettings.Default.GoogleMapsUrl}?address=г.{Uri.EscapeDataString(clientAdress.City)}+ул.{Uri.EscapeDataString(clientAdress.Street)}+д.{Uri.EscapeDataString(clientAdress.House)}&key=YOUR_GOOGLE_MAPS_API_KEY",
                    method: "GET",
                    out errorMessage,
                    body: null);


                if (response != null)
                {
                    PluginContext.Log.Info($"Get client address coordinate! + {Environment.NewLine}{SerializeObject(response)}");

                    return response;
                }

                PluginContext.Log.Error(errorMessage);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
            return null;
        }
        /// <summary>
        /// Reads a first page of up to 100 orders, then requests each Meta.Next link in turn and
        /// appends its Data to the first page's list until a page has no Next. Example: 250 orders
        /// take three requests, and the returned object holds all 250 in Data but keeps the first
        /// page's Meta.
        /// </summary>
        public OrdersResponse GetOrders()
        {
            try
            {
                var response = ApiRequest<OrdersResponse>(
                    endpoint: $"orders?limit=100",
                    method: "GET",
                    out var errorMessage,
                    body: null);

                if (response != null && !string.IsNullOrEmpty(response.Meta.Next))
                {
                    OrdersResponse nextPageResponse = null;

                    var nextPage = response.Meta.Next;

                    do
                    {
                        // Next is passed through as the endpoint unchanged, so it may be a
                        // relative path or an absolute URL.
                        nextPageResponse = ApiRequest<OrdersResponse>(
                            endpoint: nextPage,
                            method: "GET",
                            out errorMessage,
                            body: null);

                        response.Data.AddRange(nextPageResponse.Data);

                        nextPage = nextPageResponse.Meta.Next;

                    } while (!string.IsNullOrEmpty(nextPageResponse.Meta.Next));
                }

                if (response != null)
                {
                    return response;
                }

                PluginContext.Log.Error(errorMessage);
            }
            catch (Exception e)
            {
                // Any failure while paging is logged and yields null rather than a partial list.
                PluginContext.Log.Error(e.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns true only when the fully paged order list reports Success, status code 200 and a
        /// non-null Data; a null result from GetOrders reaches the catch and gives false.
        /// </summary>
        public bool CheckValidConfig()
        {
            try
            {
                var response = GetOrders();

                if (response.Success && response.StatusCode == 200 && response.Data != null)
                {
                    return true;
                }

                PluginContext.Log.Error("Error valid data!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
            return false;
        }
        /// <summary>
        /// Success is decided by an empty errorMessage alone, and the string reply is not examined;
        /// the body is an empty CancelOrderDTO, serialized without its null properties.
        /// </summary>
        public bool CancelOrder(string orderId, out ErrorMessageDto error)
        {
            try
            {
                error = null;

                var response = ApiRequest<string>(
                    endpoint: $"orders/{orderId}/cancel",
                    method: "POST",
                    out var errorMessage,
                    body: new CancelOrderDTO());

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    error = JsonConvert.DeserializeObject<ErrorMessageDto>(errorMessage);
                }

                if (string.IsNullOrEmpty(errorMessage))
                {
                    PluginContext.Log.Info($"Order was cancelled in Broniboy {orderId}!");

                    return true;
                }

                PluginContext.Log.Error($"Failed to cancel order {orderId}!" + "\n" + errorMessage);

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);

                throw;
            }

            return false;
        }
    }
}
