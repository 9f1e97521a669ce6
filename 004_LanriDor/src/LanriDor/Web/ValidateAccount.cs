/*
 * Action filter that, while its local flag equals 1, sets a 400 result carrying the flag's value,
 * which stops the action from running.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;

namespace LanriDor.Web
{
    public class ValidateAccount : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            int flag = 1;
            if (flag == 1) {
                  context.Result = new BadRequestObjectResult($"a is {flag}");
            } 
        }
    }

}
