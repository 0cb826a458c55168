/*
 * Turns image bytes into the vision encoder's fixed-size input: up to MaxPatches 16×16 RGB patches
 * in one float array, plus each patch's grid x and y.
 */
namespace Taldenix.Inference.Tensor.Embedding.Gemma;
internal sealed record GemmaImageInput(float[] Patches,long[] Positions,int Width,int Height) {
 internal const int MaxPatches=2520;
 internal const int PatchPixels=768;
 internal static GemmaImageInput Prepare(byte[] bytes){
  var result=GemmaImagePreprocessor.Process(bytes);var (image,width,height)=result;int patchesWidth=width/16,patchesHeight=height/16;int area=width*height;
  var outp=new float[MaxPatches*PatchPixels];var positions=Enumerable.Repeat(-1L,MaxPatches*2).ToArray();int destination=0;
  // Converts planar images into patch order, rows then interleaved channels: 768 floats per patch.
  // Unused slots keep zeros and -1 positions.
  for(int py=0;py<patchesHeight;py++)for(int px=0;px<patchesWidth;px++){positions[(py*patchesWidth+px)*2]=px;positions[(py*patchesWidth+px)*2+1]=py;for(int dy=0;dy<16;dy++)for(int dx=0;dx<16;dx++)for(int channel=0;channel<3;channel++)outp[destination++]=image[channel*area+(py*16+dy)*width+px*16+dx];}
  return new(outp,positions,width,height);
 }
}
