using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Middleware
{
    /// <summary>
    /// Base of the API controllers: the route and the translation of a service Result into a
    /// response. A null Result answers 404, a failed one its ErrorMessage with its StatusCode.
    /// </summary>
    [Route("api/v1/[controller]")]
    public abstract class BaseController : ControllerBase
    {
        /// <summary>
        /// A successful result answers 200 with its ResultObject.
        /// </summary>
        protected IActionResult Result<TResult>(Result<TResult>? result) where TResult : class
        {
            if (result == null)
                return NotFound();

            if (!result.IsSuccess)
                return ErrorResult(result.ErrorMessage!);

            return Ok(result.ResultObject);
        }

        /// <summary>
        /// A successful result has no body: 204, or 200 with success200.
        /// </summary>
        protected IActionResult Result(Result? result, bool success200 = false)
        {
            if (result == null)
                return NotFound();

            if (!result.IsSuccess)
                return ErrorResult(result.ErrorMessage!);

            return success200 ? Ok() : NoContent();
        }

        /// <summary>
        /// A successful result answers 201 with its ResultObject and a Location header pointing at
        /// the named action with the route values taken from the created object.
        /// </summary>
        protected IActionResult ResultCreated<TResult>(Result<TResult>? result, string nameOfActionForHeaderLocation, Func<TResult, object> routeValues) where TResult : class
        {
            if (result == null)
                return NotFound();

            if (!result.IsSuccess)
                return ErrorResult(result.ErrorMessage!);

            return CreatedAtAction(nameOfActionForHeaderLocation, routeValues(result.ResultObject!), result.ResultObject);
        }

        protected IActionResult ErrorResult(ErrorMessage errorMessage)
        {
            return StatusCode(errorMessage.StatusCode, errorMessage);
        }
    }
}
