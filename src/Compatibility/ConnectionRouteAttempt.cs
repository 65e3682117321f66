/*
 * Immutable record of one connection try: route, phase, error type name, elapsed milliseconds and
 * outcome, with null route, phase or error stored as empty strings.
 */
using System;
using System.Net.Sockets;

namespace SoldeLin.Compatibility
{
 public sealed class ConnectionRouteAttempt
 {
  public readonly string Route;
  public readonly string Phase;
  public readonly string ErrorType;
  public readonly long Milliseconds;
  public readonly bool Succeeded;
  internal ConnectionRouteAttempt(string route,string phase,Exception error,
   long milliseconds,bool succeeded)
  {
   Route=route ?? "";
   Phase=phase ?? "";
   ErrorType=error==null ? "" : error.GetType().Name;
   Milliseconds=milliseconds;
   Succeeded=succeeded;
  }
 }
}
