namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// The menu tree of an eAIP edition package: the package's menu frame holds its table of contents as
/// <c>trees[0]</c>, nodes with a name, a link and children. One top-level section (AERODROMES) lists a node per
/// aerodrome whose leaves link the PDFs.
/// </summary>
public static class EvfrTree
{
    /// <summary>
    /// JavaScript for the package page: finds <c>trees[0]</c> in the page or any of its frames and returns, as JSON,
    /// <c>{items:[{folder,file,url}],sections:[…]}</c> for the PDFs under <paramref name="section"/> (folder: the
    /// aerodrome node), <c>{error,sections}</c> when the section is missing, or <c>{state}</c> while there is no tree
    /// ("loading", "no tree" when frames loaded without one, "no frame").
    /// </summary>
    public static string WalkScript(string section) =>
        "(function(section){"
        + "function wins(w,acc){acc.push(w);try{for(var i=0;i<w.frames.length;i++)wins(w.frames[i],acc);}catch(e){}return acc;}"
        + "var all=wins(window,[]);var tw=null;"
        + "for(var i=0;i<all.length;i++){try{if(all[i].trees&&all[i].trees[0]){tw=all[i];break;}}catch(e){}}"
        + "if(!tw){var ready=all.every(function(w){try{return w.document.readyState==='complete';}catch(e){return true;}});"
        + "return JSON.stringify({state:!ready?'loading':all.length>1?'no tree':'no frame'});}"
        + "function name(n){return String(n.text||n.name||n.label||n.title||'').replace(/\\s+/g,' ').trim();}"
        + "function kids(n){var k=n.children||n.items||n.nodes||n.childNodes||n.sub;return Array.isArray(k)?k:[];}"
        + "function link(n){return String(n.href||n.url||n.link||'');}"
        + "var root=tw.trees[0];var tops=Array.isArray(root)?root:kids(root);var sections=[];var branch=null;"
        + "for(var i=0;i<tops.length;i++){var nm=name(tops[i]);sections.push(nm);if(!branch&&nm.toUpperCase().indexOf(section.toUpperCase())>=0)branch=tops[i];}"
        + "if(!branch)return JSON.stringify({error:'the menu tree has no '+section+' section',sections:sections});"
        + "var items=[];var seen={};"
        + "function walk(n,folder){var l=link(n);if(l){var abs;try{abs=new URL(l,tw.location.href).href;}catch(e){abs=l;}"
        + "var file=abs.split('#')[0].split('?')[0].split('/').pop()||'';try{file=decodeURIComponent(file);}catch(e){}"
        + "if((/\\.pdf$/i.test(file)||/(^|_)(VAC|ADINFO)/i.test(file))&&!seen[abs]){seen[abs]=1;items.push({folder:folder,file:file,url:abs});}}"
        + "var k=kids(n);for(var j=0;j<k.length;j++)walk(k[j],n===branch?name(k[j]):folder);}"
        + "walk(branch,'');return JSON.stringify({items:items,sections:sections});})("
        + System.Text.Json.JsonSerializer.Serialize(section) + ")";

    /// <summary>Where a tree leaf goes (<see cref="EvfrFiles.Place"/>); a chart filed without <c>.pdf</c> gets it.
    /// Null when it is no aerodrome document.</summary>
    public static string? Destination(EvfrTreeItem item, string targetFolder, Func<string, string> nameForIcao) =>
        EvfrFiles.Place(item.File.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? item.File : item.File + ".pdf",
            targetFolder, nameForIcao);
}
