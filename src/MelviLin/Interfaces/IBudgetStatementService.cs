/*
 * Declares a single cancellable operation taking the current HTTP context and a target path.
 */
using Microsoft.AspNetCore.Http;

namespace MelviLin.Interfaces;

public interface IBudgetStatementService
{
    Task ForwardAsync(HttpContext context, string path, CancellationToken ct);
}
