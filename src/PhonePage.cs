/*
 * Builds the page a phone opens after scanning the code: a fixed HTML template whose inline script
 * lets the user take or pick a photo, shrinks it on a canvas to JPEG, and POSTs the bytes to the
 * same path the page was served from. Html is the only entry point and fills the footer link into
 * the template before the page is returned. The script chains its steps through callbacks: a
 * file-input change calls send, send calls shrink, shrink calls orientation and then draws the
 * image, and the result goes to upload. The message the phone shows at the end depends only on the
 * HTTP status of that POST.
 */
namespace LanmeLio.LabelScanner
{
    /// <summary>
    /// The web page a phone gets when it scans the QR code. It exists because a
    /// browser cannot drop a file into a desktop app's input box - opening the
    /// camera and sending bytes to a URL it chose is the only route the platform
    /// allows. Kept as one embedded page so the desktop program has no separate
    /// asset to ship or to lose.
    /// </summary>
    internal static class PhonePage
    {
        /// <summary>
        /// Verbatim string, so each doubled quote becomes one quote in the page, and {{SITE}} is
        /// the one placeholder, inside the footer href. In the script, clearing the input's value
        /// after each pick lets the same photo be chosen again and still fire change. shrink scales
        /// so the longer side is at most MAX. For example, a 4000x3000 photo gets s = 2400/4000 =
        /// 0.6 and is drawn at 2400x1800, and orientation 6 swaps the canvas to 1800x2400.
        /// orientation reads only the first 131072 bytes looking for the JPEG's Exif orientation
        /// entry and answers 1 on any parse error or non-JPEG file. That value is ignored when the
        /// browser already draws images upright. If shrinking yields no blob, the original file is
        /// sent as is, unless it is over LIMIT (15 MB), in which case nothing is sent. upload
        /// treats only status 200 as success, maps 413, 415 and 404 to specific messages, and shows
        /// the same unreachable text on network error or after the 180000 ms (three minute)
        /// timeout.
        /// </summary>
        private const string Template = @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<meta name=""robots"" content=""noindex"">
<title>Send a battery label photo</title>
<style>
:root{--g:#10b26c;--gd:#0c995c;--t:#0c1220;--m:#5b6579;--b:#e3e7ef;--p:#f6f7fb}
*{box-sizing:border-box}
body{margin:0;font:16px/1.45 -apple-system,BlinkMacSystemFont,""Segoe UI"",Roboto,Helvetica,Arial,sans-serif;background:var(--p);color:var(--t)}
main{max-width:520px;margin:0 auto;padding:20px 16px 32px}
.brand{display:flex;align-items:center;gap:10px;font-weight:600;font-size:15px}
.logo{width:34px;height:34px;border-radius:9px;background:linear-gradient(135deg,#10b26c,#0ea5e9);position:relative}
.logo:after{content:"""";position:absolute;inset:9px;border:3px solid #fff;border-radius:3px}
h1{font-size:23px;line-height:1.25;margin:18px 0 6px}
.lead{color:var(--m);margin:0 0 16px}
.btn{display:block;width:100%;text-align:center;padding:17px 14px;border-radius:14px;font-size:18px;font-weight:600;margin:10px 0;cursor:pointer;-webkit-tap-highlight-color:transparent;user-select:none}
.primary{background:var(--g);color:#fff}
.primary:active{background:var(--gd)}
.secondary{background:#fff;color:var(--t);border:1px solid var(--b)}
.file{position:absolute;width:1px;height:1px;opacity:0;overflow:hidden}
.card{background:#fff;border:1px solid var(--b);border-radius:14px;padding:14px 16px;margin-top:14px}
.card b{font-weight:600}
ul{margin:6px 0 0;padding-left:20px;color:var(--m)}
li{margin:3px 0}
.bar{height:8px;background:#eef0f6;border-radius:4px;overflow:hidden;margin-top:10px}
.bar i{display:block;height:100%;width:0;background:var(--g);transition:width .2s}
.ok{border-color:#bde9d4;background:#e9f8f1}
.err{border-color:#f5c4c6;background:#fdeced}
.ok p:first-child{color:var(--gd)}
.err p:first-child{color:#c53030}
p{margin:0 0 6px}
.small{color:var(--m);font-size:14px}
footer{color:var(--m);font-size:13px;margin-top:22px;text-align:center}
a{color:#4338ca}
</style>
</head>
<body>
<main>
<div class=""brand""><div class=""logo""></div>LanmeLio Battery Label Scanner</div>
<h1>Take a photo of the battery label</h1>
<p class=""lead"">It goes straight to the app on your PC over your Wi-Fi. Nothing is uploaded to the internet.</p>
<label class=""btn primary"" for=""cam"">&#128247; Take photo</label>
<input class=""file"" id=""cam"" type=""file"" accept=""image/*"" capture=""environment"">
<label class=""btn secondary"" for=""gal"">Choose from gallery</label>
<input class=""file"" id=""gal"" type=""file"" accept=""image/*"">
<div id=""state"" class=""card"" hidden></div>
<div class=""card"">
<b>For a sharp scan</b>
<ul>
<li>Good light, but no glare or reflections on the label.</li>
<li>Fill the frame with the label and hold the phone straight above it.</li>
<li>Tap to focus and keep still. Sideways is fine &mdash; the app turns the photo.</li>
</ul>
</div>
<footer>Free tool by <a href=""{{SITE}}"" rel=""noopener"">lanmelio.com</a> &mdash; laptop batteries, chargers and parts.</footer>
</main>
<script>
(function(){
var MAX=2400, LIMIT=15*1024*1024;
var st=document.getElementById('state');
function show(html,cls){st.hidden=false;st.className='card'+(cls?' '+cls:'');st.innerHTML=html;st.scrollIntoView({behavior:'smooth',block:'nearest'});}
function bar(p){var b=document.getElementById('pb');if(b)b.style.width=Math.round(p*100)+'%';}
['cam','gal'].forEach(function(id){
  document.getElementById(id).addEventListener('change',function(e){
    var f=e.target.files&&e.target.files[0];
    if(f)send(f);
    e.target.value='';
  });
});
function send(file){
  show('<p><b>Preparing the photo&hellip;</b></p><div class=""bar""><i id=""pb""></i></div>');
  shrink(file,function(blob){
    if(blob){upload(blob,'image/jpeg');return;}
    if(file.size>LIMIT){show('<p><b>This photo is too large.</b></p><p class=""small"">Please take it again, or choose a smaller one (under 15 MB).</p>','err');return;}
    upload(file,file.type||'application/octet-stream');
  });
}
function orientation(file,cb){
  if(!window.FileReader||!window.DataView){cb(1);return;}
  var r=new FileReader();
  r.onload=function(){
    try{
      var v=new DataView(r.result),o=1;
      if(v.getUint16(0)!==0xFFD8){cb(1);return;}
      var p=2,len=v.byteLength;
      while(p+4<len){
        var m=v.getUint16(p),s=v.getUint16(p+2);
        if(m===0xFFE1&&v.getUint32(p+4)===0x45786966){
          var t=p+10,le=v.getUint16(t)===0x4949,ifd=t+v.getUint32(t+4,le),n=v.getUint16(ifd,le);
          for(var i=0;i<n;i++){var e=ifd+2+i*12;if(v.getUint16(e,le)===0x0112){o=v.getUint16(e+8,le);break;}}
          break;
        }
        if((m&0xFF00)!==0xFF00)break;
        p+=2+s;
      }
      cb(o);
    }catch(x){cb(1);}
  };
  r.onerror=function(){cb(1);};
  r.readAsArrayBuffer(file.slice(0,131072));
}
function shrink(file,cb){
  if(!window.URL||!document.createElement('canvas').toBlob){cb(null);return;}
  var url=URL.createObjectURL(file),img=new Image();
  img.onload=function(){
    orientation(file,function(o){
      try{
        // modern browsers already draw images upright (image-orientation: from-image)
        if(window.CSS&&CSS.supports&&CSS.supports('image-orientation','from-image'))o=1;
        var w=img.naturalWidth,h=img.naturalHeight,s=Math.min(1,MAX/Math.max(w,h));
        var cw=Math.max(1,Math.round(w*s)),ch=Math.max(1,Math.round(h*s)),swap=o>=5&&o<=8;
        var c=document.createElement('canvas');c.width=swap?ch:cw;c.height=swap?cw:ch;
        var x=c.getContext('2d');
        switch(o){
          case 2:x.transform(-1,0,0,1,cw,0);break;
          case 3:x.transform(-1,0,0,-1,cw,ch);break;
          case 4:x.transform(1,0,0,-1,0,ch);break;
          case 5:x.transform(0,1,1,0,0,0);break;
          case 6:x.transform(0,1,-1,0,ch,0);break;
          case 7:x.transform(0,-1,-1,0,ch,cw);break;
          case 8:x.transform(0,-1,1,0,0,cw);break;
        }
        x.drawImage(img,0,0,cw,ch);
        URL.revokeObjectURL(url);
        c.toBlob(function(b){cb(b&&b.size>0?b:null);},'image/jpeg',0.9);
      }catch(e){URL.revokeObjectURL(url);cb(null);}
    });
  };
  img.onerror=function(){URL.revokeObjectURL(url);cb(null);};
  img.src=url;
}
function upload(blob,type){
  show('<p><b>Sending to your PC&hellip;</b></p><div class=""bar""><i id=""pb""></i></div>');
  var x=new XMLHttpRequest();
  x.open('POST',location.pathname,true);
  x.setRequestHeader('Content-Type',type);
  x.timeout=180000;
  if(x.upload)x.upload.onprogress=function(e){if(e.lengthComputable)bar(e.loaded/e.total);};
  x.onload=function(){
    if(x.status===200){
      show('<p><b>Sent &mdash; look at your PC.</b></p><p class=""small"">The app is reading the label now. Not sharp enough? Just send another one.</p>'
        +'<label class=""btn secondary"" for=""cam"">Send another photo</label>','ok');
    }else{
      var why=x.status===413?'The photo is too large (over 15 MB).':x.status===415?'That file isn\'t a photo.':x.status===404?'This link has expired. Open &ldquo;From phone&rdquo; in the app again and scan the new code.':'Your PC answered '+x.status+'.';
      show('<p><b>Couldn&rsquo;t send the photo.</b></p><p class=""small"">'+why+'</p>','err');
    }
  };
  function offline(){show('<p><b>Couldn&rsquo;t reach your PC.</b></p><p class=""small"">Is the app still open with the QR code showing, and is this phone on the same Wi-Fi as the PC? The link works for 10 minutes. You can also send the photo to yourself and drop it into the app.</p>','err');}
  x.onerror=offline;x.ontimeout=offline;
  x.send(blob);
}
})();
</script>
</body>
</html>";

        /// <summary>Returns the page with the site link filled in.</summary>
        public static string Html(string siteLink)
        {
            // SecurityElement.Escape turns <, >, &, " and ' into XML entities, so a quote in the
            // link becomes &quot; instead of closing the href attribute's double quotes. When
            // siteLink is null, the fixed default link is escaped and used instead.
            string link = System.Security.SecurityElement.Escape(siteLink ?? "https://lanmelio.com/");
            // Replace swaps every occurrence of the placeholder, and the template holds exactly
            // one, so only the footer href changes. If the template ever lost the placeholder, the
            // page would be returned unchanged with the literal {{SITE}} as its link.
            return Template.Replace("{{SITE}}", link);
        }
    }
}
