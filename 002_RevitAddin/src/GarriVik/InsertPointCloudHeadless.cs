using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using UIComponents;
using System.Threading;
using System.Threading.Tasks;
using UIComponents.Dialogs;

namespace GarriVik
{
    /// <summary>
    /// Only the version is read first, so an unsupported version is rejected before the full
    /// request is deserialized.
    /// </summary>
    internal class InsertRequestHeader
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    internal class InsertRequest_V1
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("insertMode")]
        public InsertMode InsertMode { get; set; }
    }

    /// <summary>
    /// Responses use the lowercase JsonProperty names, e.g. {"status":"Success","version":"1.0"}. A
    /// null message or details is left out.
    /// </summary>
    internal class InsertResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; } // "Success" or "Error"

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
        [JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
        public string Details { get; set; }

        /// <summary>
        /// This is a get-only property, but it is still serialized, so every response carries
        /// "1.0".
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; } = "1.0";
    }

    /// <summary>
    /// Inserts a point cloud from a URL without UI. It takes and returns JSON strings, and the
    /// Revit-side insert is queued as an ExternalEvent.
    /// </summary>
    public class InsertPointCloudHeadless
    {
        private readonly InsertUrlService _service;
        /// <summary>
        /// Shared by all instances. ExternalEvent.Create must run in Revit's API context, so
        /// InitializeEventHandler has to be called there before any Invoke.
        /// </summary>
        private static InsertPointCloudEventHandler _insertHandler;
        private static Autodesk.Revit.UI.ExternalEvent _insertEvent;
        

        public static void InitializeEventHandler()
        {
            // Only initialize if not already done
            if (_insertHandler == null)
            {
                _insertHandler = new InsertPointCloudEventHandler();
                _insertEvent = Autodesk.Revit.UI.ExternalEvent.Create(_insertHandler);
            }
        }

        private void RaiseInsertEvent(List<InsertResultType> insert)
        {
            // An uninitialized event throws here. InvokeInternal catches it and returns it as an
            // Error response carrying this message.
            if (_insertHandler == null || _insertEvent == null)
            {
                throw new InvalidOperationException("Event handler not initialized. Call InitializeEventHandler() before invoking the action.");
            }

            // Prepare the handler for the next event
            _insertHandler.PrepareForNextEvent(insert);

            // Raise the externalEvent
            _insertEvent.Raise();
        }

        public InsertPointCloudHeadless()
        {
            _service = new InsertUrlService();
        }

        /// <summary>
        /// Invokes the headless insert point cloud operation with a JSON-formatted input string.
        /// </summary>
        /// <param name="jsonInput">
        /// A JSON string that must conform to the following format:
        /// {
        ///     "Version": "1.0",  // Required field must be "1.0"
        ///     "Url": "https://example.com/pointcloud",
        ///     "InsertMode": "Normal"
        /// }
        /// </param>
        /// <returns>
        /// A JSON string indicating success or failure. Example:
        /// {
        ///     "Status": "Success"
        /// }
        /// or
        /// {
        ///     "Status": "Error",
        ///     "Message": "Error message describing what went wrong."
        /// }
        /// </returns>
        public string Invoke(string jsonInput)
        {
            // Blocks the caller until the task finishes. The sync flag is passed on to
            // PrepareInsertAsync.
            return InvokeInternal(jsonInput, sync: true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Invokes the headless insert point cloud operation asynchronously with a JSON-formatted input string.
        /// </summary>
        /// <param name="jsonInput">
        /// A JSON string that must conform to the following format:
        /// {
        ///     "Version": "1.0",  // Required field must be "1.0"
        ///     "Url": "https://example.com/pointcloud",
        ///     "InsertMode": "Normal"
        /// }
        /// </param>
        /// <returns>
        /// A task that returns a JSON string indicating success or failure. Example:
        /// {
        ///     "Status": "Success"
        /// }
        /// or
        /// {
        ///     "Status": "Error",
        ///     "Message": "Error message describing what went wrong."
        /// }
        /// </returns>
        public async Task<string> InvokeAsync(string jsonInput)
        {
            return await InvokeInternal(jsonInput, sync: false);
        }

        private async Task<string> InvokeInternal(string jsonInput, bool sync)
        {
            try
            {
                (bool success, string message) = ValidateAndParse(jsonInput, out InsertRequest_V1 request);
                if (!success)
                {
                    // On a validation failure, message is already a serialized Error response.
                    return message;
                }

                var cancellationTokenSource = new CancellationTokenSource();

                var result = await _service.PrepareInsertAsync(
                    request.Url,
                    cancellationTokenSource.Token,
                    sync // Pass the sync flag to PrepareInsertAsync
                );

                InsertResponse response;
                if (result)
                {
                    // Headless inserts never use the spatial reference.
                    InsertResultType inserttype = new InsertResultType
                    {
                        Mode = request.InsertMode,
                        PointCloud = _service.Model,
                        Source = _service.Source,
                        UseSpatialReference = false
                    };

                    // Success means the insert was prepared and queued. The insert itself runs
                    // later when Revit handles the external event, so its failures are not in this
                    // response.
                    RaiseInsertEvent(new List<InsertResultType> { inserttype });

                    response = new InsertResponse
                    {
                        Status = "Success",
                    };
                }
                else
                {
                    response = new InsertResponse
                    {
                        Status = "Error",
                        Message = _service.ErrorMessage,
                    };
                }

                return JsonConvert.SerializeObject(response, Formatting.None);
            }
            catch (Exception ex)
            {
                var response = new InsertResponse
                {
                    Status = "Error",
                    Message = ex.Message,
                    Details = ex.InnerException?.Message,
                };

                return JsonConvert.SerializeObject(response, Formatting.None);
            }
        }
        /// <summary>
        /// Returns (true, null) with the parsed request, or (false, serialized error JSON) with
        /// request null. Field names match case-insensitively when deserializing.
        /// </summary>
        private static (bool, string) ValidateAndParse(string jsonInput, out InsertRequest_V1 request)
        {
            request = null;
            var requestHeader = JsonConvert.DeserializeObject<InsertRequestHeader>(jsonInput);

            var version = requestHeader?.Version ?? "";

            // Validate 'version'
            if (string.IsNullOrEmpty(version))
            {
                var error = new InsertResponse
                {
                    Status = "Error",
                    Message = "Version is required in the input JSON."
                };
                return (false, JsonConvert.SerializeObject(error, Formatting.None));
            }

            // This is an exact string match, so "1" or "1.0.0" is rejected.
            if (version != "1.0")
            {
                var error = new InsertResponse
                {
                    Status = "Error",
                    Message = $"Unsupported API version: {version}"
                };
                return (false, JsonConvert.SerializeObject(error, Formatting.None));
            }

            // Parse the request
            request = JsonConvert.DeserializeObject<InsertRequest_V1>(jsonInput);
            return (true, null);
        }
    }


}
