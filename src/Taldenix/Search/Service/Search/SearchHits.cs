/*
 * Builds a SearchHit from an index item id and an optional chunk id. The index item's kind selects
 * a message, a memory record or a file, and the matching rows are read within the given
 * transaction. A text match, when given, overrides the chunk's excerpt, offset and line range. For
 * files, git provenance is resolved from an explicit worktree, a linked worktree or branch
 * commits, following the configured GitSelection. Any missing row makes the result null.
 */
namespace Taldenix.Search.Service.Search;

using System.Text;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Storage;

internal sealed class SearchHits(Guid storeId,GitSelection git)
{
  /// <summary>
  /// Cleared is true when the node's position precedes the session's history start.
  /// </summary>
  internal const string MessageSql="SELECT n.role AS \"Role\", s.id AS \"SessionId\", s.title AS \"Title\", s.originatingsessionid AS \"OriginatingSessionId\",\n       s.sourcesessionid AS \"SourceSessionId\", s.archived AS \"Archived\", t.invocationid AS \"InvocationId\",\n       n.position < s.historystart AS \"Cleared\"\nFROM history_nodes n JOIN sessions s ON s.id = n.originid LEFT JOIN tool_results t ON t.id = n.toolresultid\nWHERE n.id = @p0\n";
  internal const string FileSql="SELECT r.title AS \"Title\", f.path AS \"Path\", f.relativepath AS \"RelativePath\", f.mediatype AS \"MediaType\",\n       f.repositoryid AS \"RepositoryId\", f.worktreeid AS \"WorktreeId\", f.gitobjectid AS \"GitObjectId\"\nFROM files f JOIN records r ON r.id = f.recordid WHERE f.recordid = @p0\n";
  /// <summary>
  /// Ordering by path with LIMIT 1 picks the same worktree every time when a file is linked to
  /// several.
  /// </summary>
  internal const string WorktreeLinkSql="SELECT w.id AS \"Id\", w.path AS \"Path\", w.branchid AS \"BranchId\", w.commitid AS \"CommitId\", b.refname AS \"RefName\"\nFROM worktree_files l JOIN git_worktrees w ON w.id = l.worktreeid\nLEFT JOIN git_branches b ON b.id = w.branchid WHERE l.fileid = @p0 ORDER BY w.path LIMIT 1\n";
  internal const string CommitsSql="SELECT c.branchid AS \"BranchId\", c.commitid AS \"CommitId\", b.refname AS \"RefName\"\nFROM file_commits c JOIN git_branches b ON b.id = c.branchid\nWHERE c.fileid = @p0 ORDER BY b.refname\n";
  internal const string WorktreeSql="SELECT w.id AS \"Id\", w.path AS \"Path\", w.branchid AS \"BranchId\", w.commitid AS \"CommitId\", b.refname AS \"RefName\"\nFROM git_worktrees w LEFT JOIN git_branches b ON b.id = w.branchid WHERE w.id = @p0";
  // Large enough for readable context, still small compared to files and transcripts.
  internal const int ExcerptBytes=2048;
  /// <summary>
  /// Used when there is no chunk or the chunk has no stored location, so that the with-expressions
  /// below always have a value to copy.
  /// </summary>
  private static readonly SourceLocation Nowhere=new SourceLocation(null,null,null,null,null,null,null);
  internal async Task<SearchHit?> BuildAsync(StoreTransaction db,long itemId,long chunkId,bool lexical,float? cosine=null,TextMatchHit? match=null)
  {
    var item=await db.OneAsync("SELECT kind AS \"Kind\", messageid AS \"MessageId\", recordid AS \"RecordId\" FROM index_items WHERE id = @p0",itemId).ConfigureAwait(false);
    if(item==null)return null;
    // A chunk id of 0 means there is no chunk, so the hit is built from item data alone.
    var chunk=chunkId==0?null:await db.OneAsync("SELECT matchkind AS \"MatchKind\", startbyte AS \"StartByte\", bytelength AS \"ByteLength\", excerpt AS \"Excerpt\",\n       location AS \"Location\"\nFROM index_chunks WHERE id = @p0",chunkId).ConfigureAwait(false);
    // Without a chunk the kind is Text when a match is supplied and Metadata otherwise. With a
    // chunk the stored kind is used.
    var kind=chunk==null?match==null?MatchKind.Metadata:MatchKind.Text:(MatchKind)chunk.Number("MatchKind");
    var location=chunk?.Json<SourceLocation>("Location")??Nowhere;
    // The match's lines replace the range only when the chunk location already carries a line
    // range.
    if(match!=null&&location.FirstLine!=null)location=location with{FirstLine=match.Line,LastLine=match.LastLine};
    // A text match supplies its own line range, excerpt and offset; otherwise the
    // indexed chunk provides them.
    var excerpt=match?.Excerpt??chunk?.Text("Excerpt");var offset=match?.Offset??chunk?["StartByte"] as long?;
    var evidence=new SearchEvidence(lexical,cosine);switch((int)item.Number("Kind")){
      // Kind 0 is a message, kind 1 is a memory record, and any other value is treated as a file.
      case 0:var messageId=item.Id("MessageId");var m=await db.OneAsync(MessageSql,messageId).ConfigureAwait(false);if(m==null)return null;
        // An excerpt is cut from the full message text only when neither the match nor the chunk
        // supplied one.
        if(excerpt==null&&chunk!=null&&match==null)excerpt=Slice(await ItemContent.MessageTextAsync(db,messageId).ConfigureAwait(false),chunk);
        // Guid ids are formatted with the D format through Text, and optional ids stay null.
        var session=new ConversationProvenance("taldenix.harness",Text(m.Id("SessionId"))!,Text(m.OptionalId("OriginatingSessionId")),Text(m.OptionalId("SourceSessionId")),Text(messageId)!,m.Text("InvocationId"),m.Text("Role")!,m.Flag("Archived"),m.Flag("Cleared"));
        return new(new(storeId,SearchItemKind.Message,messageId),SearchItemKind.Message,kind,m.Text("Title")!,"text/plain",m.Text("Title")!,excerpt,offset,location,null,session,null,evidence);
      case 1:var recordId=item.Id("RecordId");var r=await db.OneAsync("SELECT title AS \"Title\", text AS \"Text\", revision AS \"Revision\" FROM records WHERE id = @p0",recordId).ConfigureAwait(false);if(r==null)return null;
        if(excerpt==null&&chunk!=null&&match==null)excerpt=Slice(r.Text("Text"),chunk);return new(new(storeId,SearchItemKind.MemoryRecord,recordId),SearchItemKind.MemoryRecord,kind,r.Text("Title")!,"text/plain",r.Text("Title")!,excerpt,offset,location,null,null,new MemoryProvenance(recordId,r.Number("Revision")),evidence);
      default:var fileId=item.Id("RecordId");var f=await db.OneAsync(FileSql,fileId).ConfigureAwait(false);if(f==null)return null;
        var title=f.Text("Title")!;var relative=f.Text("RelativePath")!;var path=f.Text("Path");GitProvenance? git=null;
        // When the file row has no path, it is rebuilt from the resolved worktree path plus the
        // relative path.
        if(f.OptionalId("RepositoryId")is{} repository){var (provenance,worktree)=await GitAsync(db,fileId,repository,f.OptionalId("WorktreeId")).ConfigureAwait(false);git=provenance;if(path==null&&worktree!=null)path=Path.Combine(worktree,relative);}
        location=location with{Path=path,RelativePath=relative};
        var searchKind=git==null?SearchItemKind.LocalWorkspaceFile:SearchItemKind.VersionedRepositoryFile;
        // A visual match is summarised by its start time, then its page, then its relative path.
        // For example, StartMilliseconds 1500 gives "Visual match at 1500".
        var summary=kind==MatchKind.Visual?$"Visual match at {location.StartMilliseconds?.ToString()??location.Page?.ToString()??relative}":title;
        return new(new(storeId,searchKind,fileId),searchKind,kind,title,f.Text("MediaType")!,summary,excerpt,offset,location,git,null,null,evidence);
    }
  }
  private async Task<(GitProvenance Provenance,string? WorktreePath)> GitAsync(StoreTransaction db,Guid fileId,Guid repository,Guid? worktreeId)
  {
    // An explicit worktree id wins. Without one, a linked worktree is looked up only when the
    // selection kind is Worktree.
    var row=worktreeId is {} specified?
      await db.OneAsync(WorktreeSql,specified).ConfigureAwait(false):
      git.Kind==GitSelectionKind.Worktree?await db.OneAsync(WorktreeLinkSql,fileId).ConfigureAwait(false):null;
    // A worktree without a recorded commit gets an empty commit string.
    if(row!=null)return(new(repository,row.OptionalId("BranchId"),row.Text("RefName"),row.Id("Id"),row.Text("CommitId")??string.Empty),row.Text("Path"));
    // An empty selection accepts any branch. Otherwise only the selected branch ids count, and the
    // first qualifying commit in refname order is returned.
    var selected=git.Kind==GitSelectionKind.Branch?git.Branches.Select(branch=>branch.BranchId).ToArray():[];
    foreach(var commit in await db.RowsAsync(CommitsSql,fileId).ConfigureAwait(false)){
      if(selected.Length==0||selected.Contains(commit.Id("BranchId")))return(new(repository,commit.Id("BranchId"),commit.Text("RefName"),null,commit.Text("CommitId")),null);
    }
    // When no worktree or qualifying commit is found, the repository is still reported, with no
    // branch, worktree or commit.
    return(new(repository,null,null,null,string.Empty),null);
  }
  private static string? Slice(string? text,StoreRow chunk)
  {
    // StartByte and ByteLength are UTF-8 byte positions, so the text is encoded before slicing.
    if(text==null||chunk["StartByte"] is not long offset||chunk["ByteLength"]==null)return null;long length=chunk.Number("ByteLength");
    // A range past the end yields null. For example, offset 10 with length 5 on a 12-byte text
    // gives 15 > 12.
    var bytes=Encoding.UTF8.GetBytes(text);return offset<0||offset+length>bytes.Length?null:Encoding.UTF8.GetString(bytes,(int)offset,(int)length);
  }
  internal static string ExcerptAt(byte[] text,long offset)
  {
    // The length is capped by both ExcerptBytes and the remaining bytes. For example, a 3000-byte
    // text at offset 1000 gives 2000.
    int start=(int)offset,length=Math.Min(ExcerptBytes,text.Length-start);
    while(start+length<text.Length&&length>0&&(text[start+length]&0xC0)==0x80)length--;
    return Encoding.UTF8.GetString(text,start,length);
  }
  private static string? Text(Guid? id)=>id?.ToString("D");
}
