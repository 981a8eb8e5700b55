/*
 * Exposes authenticated HTTP endpoints to create, list, read and update Api records, handing all
 * persistence to the injected storage manager and mapping stored objects to web models through
 * Transform.ApiToWeb. Each action's route begins with a slash, so it replaces the controller-level
 * "api/[controller]/[action]" template instead of extending it; for example CreateApi answers POST
 * /api/ApiAccount.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.WebModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.Controllers
{
    [Authorize]
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class ApiAccountController : ControllerBase
    {
        private readonly Interfaces.IStorageManager storageManager;

        public ApiAccountController(Interfaces.IStorageManager storageManager)
        {
            this.storageManager = storageManager;
        }

        [HttpPost]
        [Route("/api/[controller]")]
        public async Task<IActionResult> CreateApi([FromBody] CreateApiRequest request)
        {
            // The saved object is read back by its Id, so the response carries the ApiId and
            // ApiKey that storage returns rather than only what the request supplied.
            var saved = await storageManager.SaveApi(new Api
            {
                Name = request.Name,
                RemoteControl = request.RemoteControl
            });

            var api = await storageManager.GetApi(saved.Id);

            return Ok(new ItemResponse
            {
                Data = new WebModel.CreateApiResponse
                {
                    ApiId = api.ApiId,
                    ApiKey = api.ApiKey
                }
            });
        }

        [HttpGet]
        [Route("/api/[controller]")]
        public async Task<IActionResult> ListApis()
        {
            var apis = await storageManager.ListApis();
            // The second argument is the count of the whole list, since no paging is applied here.
            return Ok(new ListResponse(apis.Select(x => Transform.ApiToWeb(x)).ToList(), apis.Count));
        }

        [HttpGet]
        [Route("/api/[controller]/{apiId}")]
        public async Task<IActionResult> GetApi(int apiId)
        {
            var api = await storageManager.GetApi(apiId);
            return Ok(new ItemResponse(Transform.ApiToWeb(api)));
        }

        [HttpPut]
        [Route("/api/[controller]/Api")]
        public async Task<IActionResult> UpdateApi([FromBody] ApiModel request )
        {
            // Loads the stored record first so Transform.Api can apply the request onto it; the
            // response is built from the merged object that was saved.
            var item = await storageManager.GetApi(request.ApiId);

            var updatedItem = Transform.Api(request, item);

            await storageManager.SaveApi(updatedItem);
            return Ok(new ItemResponse(Transform.ApiToWeb(updatedItem)));
        }
    }
}
