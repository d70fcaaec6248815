/*
 * Declares a disposable source whose Read returns raw bytes.
 */
using System;

namespace Weltaro.Connect
{
public interface ISource : IDisposable { byte[] Read(); }
}
