/*
 * Groups a login response, a username and a lab room into one record value.
 */
using Proctor.Agent.Core;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

public sealed record SignedIn(LoginResponse Response, string Username, LabRoom Location);
