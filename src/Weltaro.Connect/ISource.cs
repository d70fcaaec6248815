using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Weltaro.Connect
{
public interface ISource : IDisposable { byte[] Read(); }
}
