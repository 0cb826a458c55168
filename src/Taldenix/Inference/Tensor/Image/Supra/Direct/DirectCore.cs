/*
 * Runs float32 linear layers on either a CUDA or a CPU allocator. DirectContext holds the
 * allocator, caches all-ones vectors by length and owns tensors registered through Own, disposing
 * them together and clearing the CUDA device cache. DirectLinear is built from a tensor store or
 * raw floats, then Forward multiplies a [rows, in] input by the transposed [out, in] weight and
 * adds the bias. On CUDA the weight stays in unmanaged host memory and is released by
 * DirectLinear.Dispose. Bias and CPU weight tensors belong to the context instead.
 */
namespace Taldenix.Inference.Tensor.Image.Supra.Direct;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TensorSharp;
using TensorSharp.Cuda;
internal sealed class DirectContext : IDisposable
{
    /// <summary>
    /// Shared all-ones vectors keyed by length and guarded by a lock, so callers must not modify or
    /// dispose what Ones returns.
    /// </summary>
    private readonly Dictionary<long, Tensor> _ones = [];
    /// <summary>
    /// Disposed with the context; unlike _ones, access is not locked.
    /// </summary>
    private readonly List<Tensor> _owned = [];
    public DirectContext(IAllocator allocator)
    { ArgumentNullException.ThrowIfNull(allocator); Allocator=allocator; CudaAllocator=allocator as CudaAllocator; IsCuda = CudaAllocator is not null; }
    public IAllocator Allocator { get; }
    public bool IsCuda { get; }
    public CudaAllocator? CudaAllocator { get; }
    public Tensor NewF32(params long[] sizes) => new(Allocator, DType.Float32, sizes);
    public Tensor Ones(long dim)
    { lock (_ones) { if (_ones.TryGetValue(dim, out var t)) return t; t = NewF32(dim); Ops.Fill(t,1); _ones[dim]=t; return t; } }
    public Tensor Own(Tensor tensor) { _owned.Add(tensor); return tensor; }
    public Tensor FromFloats(float[] data, params long[] sizes) { var t=NewF32(sizes); t.SetElementsAsFloat(data); return t; }
    public void Dispose()
    { foreach(var t in _owned) t.Dispose(); _owned.Clear(); lock(_ones){foreach(var t in _ones.Values)t.Dispose(); _ones.Clear();} if(CudaAllocator is not null) CudaQuantizedOps.ClearDeviceCache(CudaAllocator); }
}
internal sealed class DirectLinear : IDisposable
{
    private const int Float32Type = 0;
    /// <summary>
    /// On CUDA _host is nonzero and _cpuWeight is null; on CPU it is the reverse, which is how
    /// Forward picks its path.
    /// </summary>
    private readonly DirectContext _context; private readonly nint _host; private readonly long _bytes; private readonly Tensor? _cpuWeight,_bias; private bool _released;
    private DirectLinear(DirectContext context, nint host, long bytes, Tensor? w, Tensor? bias, long inDim,long outDim){_context=context;_host=host;_bytes=bytes;_cpuWeight=w;_bias=bias;InDim=inDim;OutDim=outDim;}
    public long InDim { get; } public long OutDim { get; }
    /// <summary>Load an F32 linear weight [out,in] and optional [out] bias. On CUDA the host copy of the weight is retained until disposal.</summary>
    public static DirectLinear FromTensorStore(DirectContext context, TensorSharp.Runtime.IFloatTensorStore store, string weight, string? bias=null)
    { ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(store); ArgumentException.ThrowIfNullOrEmpty(weight); var s=store.TensorShape(weight); if(s.Length!=2||s[0]<=0||s[1]<=0) throw new InvalidOperationException($"Direct linear weight '{weight}' must have shape [out, in]."); float[]? b=null; if(bias is not null && store.HasTensor(bias)){var bs=store.TensorShape(bias); if(bs.Length!=1||bs[0]!=s[0])throw new InvalidOperationException($"Direct linear bias '{bias}' must have shape [{s[0]}]."); b=store.ReadFloat32(bias);} return FromFloats(context, store.ReadFloat32(weight),s[1],s[0],b); }
    /// <summary>
    /// On CUDA the weight is copied to unmanaged memory of length times four bytes, e.g. a 3072x768
    /// weight needs 9,437,184 bytes, and the checked cast throws if that overflows nint.
    /// </summary>
    internal static DirectLinear FromFloats(DirectContext context,float[] weight,long inDim,long outDim,float[]? bias)
    { var bt=bias is null?null:context.Own(context.FromFloats(bias,bias.Length)); if(context.IsCuda) { long bytes=(long)weight.Length*sizeof(float); var h=Marshal.AllocHGlobal(checked((nint)bytes)); Marshal.Copy(weight,0,h,weight.Length); return new DirectLinear(context,h,bytes,null,bt,inDim,outDim);} var t=context.Own(context.FromFloats(weight,outDim,inDim)); return new DirectLinear(context,nint.Zero,0,t,bt,inDim,outDim); }
    /// <summary>
    /// The result is not registered with the context, so the caller must dispose it. The CPU path
    /// uses alpha 1 and beta 0.
    /// </summary>
    public Tensor Forward(Tensor input)
    { var r=_context.NewF32(input.Sizes[0],OutDim); if(_cpuWeight is null){ if(!CudaQuantizedOps.TryAddmmQuantizedToFloat32(r,input,_host,_host,Float32Type,InDim,OutDim,_bytes,0)) throw new InvalidOperationException($"CUDA linear failed ([{input.Sizes[0]},{InDim}]x[{InDim},{OutDim}])."); } else DirectOps.CpuGemmABt(input,_cpuWeight,r,1f,0f); if(_bias is not null) DirectOps.AddBiasRows(_context,r,_bias); return r; }
    /// <summary>
    /// The _released guard makes repeated calls do nothing.
    /// </summary>
    public void Dispose(){ if(_released)return; _released=true; if(_host!=nint.Zero){ if(_context.CudaAllocator is not null) CudaQuantizedOps.ReleaseQuantizedWeight(_context.CudaAllocator,_host); Marshal.FreeHGlobal(_host);} }
}
