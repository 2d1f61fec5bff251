/*
 * Shows a panoramic image on the object named PanoramaSphere and drives a small menu around it.
 * Image bytes come from a command-line path, a file browser, or a web page whose HTML holds the
 * image address. SetTexture reads two rational values from those bytes through find_data and
 * get_dword and combines them with cameraRotX and cameraRotY to tilt the sphere; in zenith mode
 * the input axes change the two values and saveZenithFile writes them back into the same byte
 * positions of the local file. dispmode is shared state read by OnGUI: 0 idle, 1 menu, 2
 * dialogtext box, 3 file browser open.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
[System.Serializable]
public class GUItext : MonoBehaviour{
    public Texture2D CursorTexture;
    public string urltext;
    public float zenith_x;
    public int zenith_x_pos;
    public float zenith_y;
    public int zenith_y_pos;
    public bool inZenithMode;
    public float cameraRotX;
    public float cameraRotY;

    public int dispmode;
    private string dialogtext;
    private bool dispCursor;
    private int textureSize_x;
    private int textureSize_y;
    private string displayFile;
    private bool displayIsURL;
    private bool firstTexture;
    private bool isOculus;
    private RenderTexture saveRenderTex;
    private Texture2D saveTexture;
    private GameObject PictCamera;
    private GameObject MainCamera;
    private int SavePictureWidth = 2048;
    private int SavePictureHeight = 1436;
    private float SPEED = 80;

/// <summary>
/// Activates one of the two camera rigs: the first when OVRDevice.SensorCount is above zero,
/// otherwise the second. isOculus then decides whether OnGUI draws each control twice or once, and
/// MainCamera is the pose DoCaptureTexture copies.
/// </summary>
public void Start(){
    GameObject go = GameObject.Find("OVRCameraController");
    GameObject go2 = GameObject.Find("NormalCamera");
    PictCamera = GameObject.Find("PictureRenderCamera");

    if(OVRDevice.SensorCount > 0){
      isOculus = true;
      MainCamera = go;
    }else{
      isOculus = false;
      MainCamera = go2;
    }
    go.SetActive(isOculus);
    go2.SetActive(!isOculus);

    // The capture camera stays off until DoCaptureTexture enables it for a single render.
    PictCamera.SetActive(false);

    dispmode = 0;
    dispCursor = false;
    Screen.showCursor = false;
    displayFile = "";
    displayIsURL = false;
    firstTexture = true;
    inZenithMode = false;
    cameraRotX = 0;
    cameraRotY = 0;


    // The render target and the readback texture have the same 2048 by 1436 size, so ReadPixels in
    // DoCaptureTexture copies the whole frame with no scaling.
    saveRenderTex = new RenderTexture( SavePictureWidth,SavePictureHeight,8,RenderTextureFormat.ARGB32 );
    PictCamera.camera.targetTexture = saveRenderTex;

    saveTexture = new Texture2D(SavePictureWidth,SavePictureHeight,TextureFormat.RGB24,false);

    saveTexture.anisoLevel = 9;
    saveTexture.wrapMode = TextureWrapMode.Clamp;
    saveTexture.filterMode = FilterMode.Point;

    // Runs after the flags above are reset, so a file named on the command line is loaded into a
    // cleared state.
    CheckCommandline();
}

public void CheckCommandline(){
  string[] arg = System.Environment.GetCommandLineArgs();
  // Index 0 is the program path, so scanning starts at 1. The first argument not starting with a
  // dash is loaded as the image and the scan stops. Each of the four listed switches also skips
  // the value after it, so that value is not taken as the image path.
  for(int i = 1;i < arg.Length;i++ ){
    if(arg[i].Substring(0,1) != "-"){
      loadTextureFile(arg[i]);
      break;
    }else{
      if(arg[i].ToLower() == "-executemethod")i++;
      else if(arg[i].ToLower() == "-exportpackage")i++;
      else if(arg[i].ToLower() == "-logfile")i++;
      else if(arg[i].ToLower() == "-projectpath")i++;
    }
  }
}

/// <summary>
/// Returns the index just past the first match of pattern in buf, or -1 if there is none. Only the
/// first 64000 bytes are searched. After a mismatch the search starts again one byte after the
/// start of the partial match.
/// </summary>
public int find_data(byte[] buf, int[] pattern) {

    int i;
    int n;
    int len;

    len = buf.Length;

    if(len > 64000)len = 64000;
    n = 0;
    for ( i=0 ; i < len ; i++ ){
      if( pattern[n] == buf[ i ]){
        n++;
        if(n==pattern.Length){
          return i+1;
        }
      }else{
        // Stepping back by n, then the loop's i++, retries from the byte after the partial match
        // began. For pattern {1,2} in bytes 1,1,2: index 1 mismatches with n=1, i goes back to 0,
        // and the next pass matches at indexes 1 and 2, returning 3.
        i -= n;
        n = 0;
      }
    }
    return -1;
}

/// <summary>
/// Reads four bytes as a big-endian value, most significant first; bytes 00 00 01 02 give 258.
/// </summary>
public int get_dword(byte[] buf,int offset) {
  return (buf[offset] << 24) + (buf[offset+1] << 16) + (buf[offset+2] << 8)+ buf[offset+3];
}

/// <summary>
/// Divides the big-endian numerator at offset by the denominator at offset+4, so the pair 45 and 1
/// yields 45.0.
/// </summary>
public float parse_u_rational(byte[] buf, int offset) {
  float f1;
  float f2;

  f1 = get_dword(buf,offset);
  f2 = get_dword(buf,offset+4);
  return f1/f2;
}

/// <summary>
/// Returns the file offset steps away from file among the non-dot-prefixed files of its folder,
/// sorted by name, wrapping at both ends. Gives an empty string when the path has no separator, the
/// folder is missing or unreadable, or no file qualifies.
/// </summary>
public string get_nextfile(string file,int offset){
  int i = file.LastIndexOf("/");
  int j = file.LastIndexOf("\\");

  // Whichever of the last slash or backslash comes later ends the folder part, so both separator
  // styles work.
  if(i<j)i=j;
  if(i<0){
    return "";
  }else{
    string directory = file.Substring(0,i+1);
    file = file.Substring(i+1);
    List<string> list = new List<string>();
    System.IO.DirectoryInfo inf = new System.IO.DirectoryInfo(directory);
    if(!inf.Exists){
        return "";
    }

    System.IO.FileInfo[] fileInfo;

    try{
      fileInfo = inf.GetFiles();
    }catch(System.Exception){
      return "";
    }

    if(fileInfo.Length > 0){
      for(i = 0;i < fileInfo.Length;i++){
          if(fileInfo[i].Name.StartsWith(".")){
              continue;
          }
          // With the browser's extension filter on, a file is kept only if its name ends in one of
          // the listed extensions.
          if( UniFileBrowser.use.filterFiles == true && UniFileBrowser.use.filterFileExtensions.Length > 0 ){
              bool cmp = true;
              for(int ext = 0;ext < UniFileBrowser.use.filterFileExtensions.Length;ext++ ){
                  if( fileInfo[i].Name.EndsWith( UniFileBrowser.use.filterFileExtensions[ext] ) == true ){
                      cmp = false;
                      break;
                  }
              }
              if(cmp == true){
                continue;
              }
          }
          list.Add(fileInfo[i].Name);
      }
      // sort
      list.Sort();


    }

    if(list.Count <= 0){
        return "";
    }


    // A file absent from the list keeps n at -1, so offset 1 lands on the first entry and offset
    // -1 gives -2, which wraps to the last. From the last of 5 files, offset 1 gives 5, which
    // wraps to 0.
    int n = -1;
    for(i=0;i<list.Count;i++){
      if(list[i] == file){
        n = i;
        break;
      }
    }
    n+=offset;
    if(n<0)n = list.Count-1;
    if(n>=list.Count)n=0;

    return directory + list[n];
  }
}

/// <summary>
/// Steps the last path segment by offset and keeps the folder part. Under a folder containing
/// /spheres/ the segment is a decimal number held at 1 or more. Under /s/ it is a base-62 number
/// whose digit order is chars. Any other folder, a missing slash or a character outside chars
/// returns an empty string.
/// </summary>
public string get_nexturl(string url,int offset) {
  string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
  int i;
  int j;
  i = url.LastIndexOf("/");
  if(i<0){
    return "";
  }else{
    string dir = url.Substring(0,i+1);
    url = url.Substring(i+1);
    System.Numerics.BigInteger n;
    System.Numerics.BigInteger k;
    if(dir.IndexOf("/spheres/")>=0){
      n = int.Parse(url);
      n+=offset;
      if(n<1)n=1;
      url = n.ToString();
    }else if(dir.IndexOf("/s/")>=0){
      // For "a9" this gives 36 * 62 + 9 = 2241, and offset 1 makes it 2242.
      n = 0;
      for(i=0;i<url.Length;i++){
        j = chars.IndexOf(url.Substring(i,1));
        if(j<0)return "";
        n = ((n * chars.Length) + j);
      }
      n+=offset;
      if(n<0)n=0;
      // k grows to the first power of 62 above n, then one division gives the place value of the
      // leading digit. For 2242 that is 62, so the digits are 2242 / 62 = 36 ('a') and remainder
      // 10 ('A'), giving "aA". Leading '0' digits are not rebuilt, so "05" plus 0 comes back as
      // "5".
      k = chars.Length;
      while(k <= n)k*=chars.Length;
      k/=chars.Length;
      url = "";
      while(k>=1){
        j = (int)(n/k);
        url += chars.Substring(j,1);
        n -= k * j;
        k /= chars.Length;
      }
    }else{
        return "";
    }

    return dir + url;
  }
}

/// <summary>
/// Resets both values and positions and applies that reset to the sphere first. An image without
/// the searched bytes therefore shows untilted and keeps positions of -1, which saveZenithFile
/// skips. Returns -1 when any step fails and 0 once both values are read.
/// </summary>
public int setSphereZenith(object sphere,byte[] buf){
  int offset;
  int pos;
  zenith_x_pos = -1;
  zenith_y_pos = -1;
  zenith_x = 0;
  zenith_y = 0;
  setTransformZenith(sphere);
  offset = find_data(buf,new int[]{0,3,0,10,0,0,0,2});
  if(offset<0){
   return -1;
  }

  // get_dword needs four bytes after the match.
  if(offset > buf.Length - 4){
   return -1;
  }

  // The value read there plus 12 is the position of the first pair. The check leaves room for two
  // 8-byte pairs, the second starting 8 bytes after the first.
  pos = get_dword(buf,offset) + 12;
  if(pos < 0 || pos > buf.Length - 16){
   return -1;
  }
  zenith_x_pos = pos;
  zenith_x = parse_u_rational(buf,zenith_x_pos);

  zenith_y_pos = pos + 8;
  zenith_y = parse_u_rational(buf,zenith_y_pos);

  setTransformZenith(sphere);
  return 0;
}



/// <summary>
/// Builds the rotation from scratch on each call, starting from a yaw of 90, so repeated calls do
/// not accumulate. Each Rotate turns about local axes already moved by the previous step, so
/// reordering the four calls changes the result.
/// </summary>
public int setTransformZenith(object sphere) {
  Transform sphereTransform = ((GameObject)sphere).transform;

  sphereTransform.eulerAngles = new Vector3(0,90,0);
  sphereTransform.Rotate(0,0,-cameraRotX);
  sphereTransform.Rotate(0,-cameraRotY,0);
  sphereTransform.Rotate(0,0,-zenith_y);
  sphereTransform.Rotate(zenith_x,0,0);


  return 0;
}

public void AxisZenith(object axisx,object axisy){
  GameObject sphere = GameObject.Find("PanoramaSphere");

  // zenith_y
  zenith_y = (zenith_y - (float)axisy) % 360;
  // Keeps zenith_y within -90 to 90. Passing a pole shifts it by 180 and adds 180 to zenith_x.
  // Example: 85 moved by an axisy of -10 becomes 95, then -85, with zenith_x up by 180.
  if(zenith_y > 90){
    zenith_y -= 180;
    zenith_x += 180;
  }
  if(zenith_y < -90){
    zenith_y += 180;
    zenith_x += 180;
  }

  // zenith_x
  zenith_x = (zenith_x + (float)axisx) % 360;
  // C# % keeps the sign of the left operand, so a negative result is lifted into 0 to 360; -10
  // becomes 350.
  if(zenith_x < 0)zenith_x+=360;
  setTransformZenith(sphere);
}

public void Update () {
    if(Input.GetButtonDown("Fullscreen"))Screen.fullScreen = !Screen.fullScreen;
    if(Input.GetButtonDown("Zenith")){
      inZenithMode = !inZenithMode;
      dispmode = 0;
    }

    // In zenith mode, clicks and the Next and Prev buttons are ignored.
    if(inZenithMode){
      // A full deflection at 60 frames per second moves 80 / 60, about 1.33 degrees a frame.
      float axisx = (Input.GetAxis("Horizontal") ) * SPEED * Time.deltaTime;
      float axisy = (Input.GetAxis("Vertical") ) * SPEED * Time.deltaTime;
      AxisZenith(axisx,axisy);
    }else{
      if(Input.GetMouseButtonDown(0))OpenGUI();
      if(Input.GetButtonDown("Next"))GoNext(1);
      if(Input.GetButtonDown("Prev"))GoNext(-1);
    }
}

public void OpenGUI(){
  // Opens the menu only from the idle state, so a click during a dialog or an open file browser
  // does nothing.
  if(dispmode==0)dispmode = 1;
}

/// <summary>
/// Draws the label at the offset from left_center. When the two centers differ, it draws a copy at
/// the same offset from right_center. The arguments are boxed, so object.Equals compares their
/// values, and equal centers yield a single label.
/// </summary>
public void OcuLabel(object left_center,object right_center,object y_center,object offset_x,object offset_y ,object width ,object height ,object textstr){
  GUI.Label(new Rect(Convert.ToSingle(left_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr);
  if(!object.Equals(left_center, right_center))GUI.Label(new Rect(Convert.ToSingle(right_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr);
}
public object OcuTextField(object left_center,object right_center,object y_center,object offset_x,object offset_y ,object width ,object height ,object textstr,object textlen) {
  textstr = GUI.TextField(new Rect(Convert.ToSingle(left_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr,Convert.ToInt32(textlen));
  // The second field receives the text returned by the first, so both copies show the same string,
  // and an edit made in either copy is returned.
  if(!object.Equals(left_center, right_center))textstr = GUI.TextField(new Rect(Convert.ToSingle(right_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr,Convert.ToInt32(textlen));
  return textstr;
}

public object OcuButton(object left_center,object right_center,object y_center,object offset_x,object offset_y ,object width ,object height ,object textstr){
  bool ret;
  ret = GUI.Button(new Rect(Convert.ToSingle(left_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr);
  // A click on either copy counts. When the first copy reports a click, || skips drawing the
  // second one for that event.
  if(!object.Equals(left_center, right_center))ret = ret || GUI.Button(new Rect(Convert.ToSingle(right_center) + Convert.ToSingle(offset_x),Convert.ToSingle(y_center) + Convert.ToSingle(offset_y),Convert.ToSingle(width),Convert.ToSingle(height)) ,(string)textstr);
  return ret;
}

public void OnGUI() {
    int centerx = Screen.width/2;
    // In headset mode the two centers sit width/4.8 either side of the middle; at width 1280 they
    // are 373 and 906. Otherwise both collapse onto the middle below.
    int left_x = (int)(centerx - Screen.width/ 4.8f);
    int right_x = (int)(centerx + Screen.width/ 4.8f);
    int centery = Screen.height/2;
    string str = null;
    bool save_file = false;

    if(!isOculus){
      left_x = centerx;
      right_x = left_x;
    }

    GUI.depth = 0;
    switch(dispmode){
      case 0:
        dispCursor = false;
        break;
      case 1:
        dispCursor = true;
        OcuLabel(left_x,right_x,centery,-170,-55,270,30,"Enter theta360.com url");
        urltext = (string)OcuTextField(left_x,right_x,centery,-170,-30,270,30,urltext,256);
        bool load_go = (bool)OcuButton(left_x,right_x,centery,100,-30 ,70,30,"Load");
        bool open_file = (bool)OcuButton(left_x,right_x,centery,-70,10 ,140,30,"Open File Browser");
        bool prev_file = (bool)OcuButton(left_x,right_x,centery,-170,10 ,100,30,"<<Prev (z)");
        bool next_file = (bool)OcuButton(left_x,right_x,centery,70,10 ,100,30,"(x) Next>>");
        bool close_go = (bool)OcuButton(left_x,right_x,centery,30,-55 ,70,20,"Close");
        bool exit_go = (bool)OcuButton(left_x,right_x,centery,100,-55 ,70,20,"Exit");
        save_file = (bool)OcuButton(left_x,right_x,centery,-170,50 ,340,30,"Save This Picture");
        // Input made only of letters and digits is expanded by ExtractURL before fetching.
        if(load_go){
           urltext = ExtractURL(urltext);
           fetchURL(urltext);
        }
        if(close_go){
          dispmode = 0;
        }
        // Both file-window actions set mode 3 and register CloseFile as the close callback.
        // OpenFile or SaveFile is the result callback, and each of them sets dispmode back to 0.
        if(open_file){
          dispmode = 3;
          UniFileBrowser.use.OculusOffset = right_x - left_x;
          UniFileBrowser.use.defaultFileWindowRect = new Rect(left_x - 150,centery - 200,300,400);
          UniFileBrowser.use.SetFileWindowRect(UniFileBrowser.use.defaultFileWindowRect);
          UniFileBrowser.use.SendWindowCloseMessage( CloseFile );
          UniFileBrowser.use.OpenFileWindow( OpenFile );
        }
        if(exit_go){
          dispmode = 0;
          Application.Quit();
        }
        if(next_file || prev_file){
          int direction = 1;
          if(prev_file)direction = -1;
          // dispmode is reset before GoNext, since fetchURL may move it straight to 2.
          dispmode = 0;
          GoNext(direction);
        }
        if(save_file){
          dispmode = 3;
          UniFileBrowser.use.OculusOffset = right_x - left_x;
          UniFileBrowser.use.defaultFileWindowRect = new Rect(left_x - 150,centery - 200,300,400);
          UniFileBrowser.use.SetFileWindowRect(UniFileBrowser.use.defaultFileWindowRect);
          UniFileBrowser.use.SendWindowCloseMessage( CloseFile );
          UniFileBrowser.use.SaveFileWindow( SaveFile );
        }
        break;
      case 2:
        dispCursor = false;
        if(isOculus){
          GUI.Box(new Rect(left_x - 100,centery -15,200,30),dialogtext);
          GUI.Box(new Rect(right_x - 100,centery -15,200,30),dialogtext);
        }else{
          GUI.Box(new Rect(left_x - 100,centery -15,200,30),dialogtext);
        }
        break;
      case 3:
        dispCursor = true;
        break;
    }

    if(inZenithMode){
      str = "Zenith adjustment mode";
      if(isOculus){
        GUI.Box(new Rect(left_x - 250,centery -150,250,30),str);
        GUI.Box(new Rect(right_x - 250,centery -150,250,30),str);
      }else{
        GUI.Box(new Rect(left_x - 250,centery -150,250,30),str);
      }

      // The Save button appears only for a local file, because saveZenithFile rewrites bytes on
      // disk; the menu's save_file value is overwritten here.
      if(displayFile != "" && !displayIsURL){
        dispCursor = true;
        save_file = (bool)OcuButton(left_x,right_x,centery,180,-150 ,70,30,"Save");
      }else{
        save_file = false;
      }

      // Zenith mode ends only when the write succeeds; on failure it stays on.
      if(save_file && saveZenithFile(displayFile,zenith_x,zenith_x_pos,zenith_y,zenith_y_pos)){
        dispCursor = false;
        dispmode = 0;
        inZenithMode = false;
      }
    }

    if(dispCursor){
      int mx = (int)Input.mousePosition.x;
      int my = (int)(Screen.height-Input.mousePosition.y);
      if(isOculus){
        if(mx >= 0 && my >= 0 && mx < Screen.width && my < Screen.height){
          // In headset mode the mouse offset is measured from the nearer center, and the cursor is
          // drawn at that offset from both centers. GUI y grows downward, which is why my is
          // Screen.height minus the mouse y.
          if(Mathf.Abs(mx - left_x) < Mathf.Abs(mx - right_x)){
              mx -= left_x;
          }else{
              mx -= right_x;
          }
          my -= centery;
          GUI.DrawTexture(new Rect(left_x + mx,centery + my,36,36),CursorTexture);
          GUI.DrawTexture(new Rect(right_x + mx,centery + my,36,36),CursorTexture);
        }
      }else{
        GUI.DrawTexture(new Rect(mx,my,36,36),CursorTexture);
      }
    }

}

public void fetchURL(string url){
  // An empty address is ignored; GoNext passes one on when get_nexturl cannot step.
  if(url != ""){
    StartCoroutine(GetURL(url));
    dialogtext = "Fetching html...";
    dispmode = 2;
  }
}

public void GoNext(int nextoffset){
    string nextfile = null;
    // For web images it steps urltext, not displayFile. For local files, an empty result leaves
    // the current image in place.
    if(displayIsURL){
        // GoNext(URL)
        urltext = get_nexturl(urltext,nextoffset);
        fetchURL(urltext);
    }else{
        nextfile = get_nextfile(displayFile,nextoffset);
        if(nextfile != "")loadTextureFile(nextfile);
    }
}

public void OpenFile(string fileName) {
    dispmode = 0;
    loadTextureFile(fileName);
}

public void SaveFile(string fileName) {
    dispmode = 0;
    StartCoroutine(DoCaptureTexture(fileName));
}

public void CloseFile(){
    dispmode = 0;
}

/// <summary>
/// Copies the main camera's position, rotation and field of view to the capture camera and renders
/// it once into saveRenderTex. After another frame end, the pixels go into saveTexture and are
/// encoded by JPGEncoder across frames until isDone. The bytes are then written to fname, which is
/// opened with Process.Start. An exception while writing or opening ends the coroutine without a
/// message.
/// </summary>
public IEnumerator DoCaptureTexture(string fname){
  System.IO.FileStream fs = null;
  System.IO.BinaryWriter sw = null;
  yield return new WaitForEndOfFrame();
  PictCamera.camera.transform.position = MainCamera.camera.transform.position;
  PictCamera.camera.transform.rotation = MainCamera.camera.transform.rotation;
  PictCamera.camera.fieldOfView = MainCamera.camera.fieldOfView;
  PictCamera.SetActive(true);
  PictCamera.camera.Render();

  yield return new WaitForEndOfFrame();

  // ReadPixels reads from RenderTexture.active, so the capture target must be made active first.
  RenderTexture.active = saveRenderTex;
  saveTexture.ReadPixels(new Rect(0, 0, SavePictureWidth,SavePictureHeight), 0, 0);
  saveTexture.Apply();
  PictCamera.SetActive(false);

  yield return null;
  JPGEncoder jpgEncoder = new JPGEncoder(saveTexture,75.0f);
  while (!jpgEncoder.isDone)
    yield return null;

  try {
    fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
    sw = new System.IO.BinaryWriter(fs);
    sw.Write(jpgEncoder.GetBytes());
    sw.Close();
    sw = null;
    fs.Close();
    fs = null;
    System.Diagnostics.Process.Start(fname);
  }catch(System.Exception){
    if(fs != null)fs.Close();
  }
}

public string ExtractURL(string url ){
  // Input made only of letters and digits is taken as a share id and prefixed with the fixed share
  // address. Anything else, including an empty string, is returned unchanged.
  Regex rgx = new Regex("^[0-9a-zA-Z]+$");
  return (rgx.IsMatch(url))?"https://theta360.com/s/"+url : url;
}


public IEnumerator GetURL(string url){
  WWW www = new WWW(url);
  yield return www;
  string htmltext = www.text;
  // Looks for a tag whose name attribute is equirectanglar and takes its value attribute as the
  // image address.
  Regex rgx = new Regex("<[^>]*name=\"equirectanglar\"[^>]*value=\"(?<urlvalue>.*?)\"");
  Match mch = rgx.Match(htmltext);
  if(mch.Success){
      // A LOCATION header, when present, replaces urltext, so later GoNext calls step from that
      // address.
      if(www.responseHeaders.ContainsKey("LOCATION"))urltext = www.responseHeaders["LOCATION"];
      string textureurl = mch.Groups["urlvalue"].Value;
      if(textureurl != ""){
        StartCoroutine(loadTextureURL(textureurl));
        dialogtext = "Fetching equirectanglar(0%)...";
        dispmode = 2;
        yield break;

      }

  }
  // When no address is found, ERROR shows for two seconds before dispmode returns to 0.
  dialogtext = "ERROR";
  dispmode = 2;
  yield return new WaitForSeconds(2);
  dispmode = 0;

}

public IEnumerator loadTextureURL(string url) {
  WWW www = new WWW(url);
  // Polls once a second to refresh the percentage, so a finished download can wait up to a second
  // before it is shown.
  while(www.isDone == false){
      yield return new WaitForSeconds(1);
      dialogtext = "Fetching equirectanglar(" + Mathf.Round(www.progress * 100) +"%)...";
  }
  displayFile = url;
  displayIsURL = true;
  SetTexture(www.bytes);
  www = null;
  dispmode=0;
}

public void loadTextureFile(string fname){
  System.IO.BinaryReader fs = null;
  byte[] bytes = null;

  try {

    // Reads the whole file and marks it as local, so GoNext and the zenith Save button act on it.
    // An exception while opening or reading leaves displayFile and the image unchanged.
    fs = new System.IO.BinaryReader(new System.IO.FileStream(fname,System.IO.FileMode.Open));
    bytes = fs.ReadBytes((int)fs.BaseStream.Length);
    fs.Close();
    fs = null;
    displayFile = fname;
    displayIsURL = false;
    SetTexture(bytes);

    dispmode=0;
  }catch(System.Exception){
    if(fs != null)fs.Close();
  }
}

public void save_dword( System.IO.FileStream fs , int dw){
  // Writes dw as four bytes, most significant first, the inverse of get_dword.
  fs.WriteByte((byte)((dw >> 24) & 0xff));
  fs.WriteByte((byte)((dw >> 16) & 0xff));
  fs.WriteByte((byte)((dw >>  8) & 0xff));
  fs.WriteByte((byte)(dw         & 0xff));
}

public void write_s_rational( System.IO.FileStream fs , float r){
  int f1;
  int f2;
  // Keeps one decimal place as r*10 over 10. For example, 12.34 is stored as 123/10, which
  // parse_u_rational reads back as 12.3.
  f1 = (int)Mathf.Round(r * 10);
  f2 = 10;
  save_dword(fs,f1);
  save_dword(fs,f2);
}

/// <summary>
/// The positions come from the last setSphereZenith call on this file. A position below 0 means
/// nothing was found there, and that value is skipped. Returns false when the file cannot be written.
/// </summary>
public bool saveZenithFile(string fname,object zenithX,object zenithXpos,object zenithY,object zenithYpos){
  System.IO.FileStream fw = null;

  try {

    // Opening the existing file for read and write overwrites the 8 bytes at each position and
    // leaves the file length unchanged.
    fw = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.ReadWrite);


    if(Convert.ToInt64(zenithXpos) >= 0){
      fw.Seek(Convert.ToInt64(zenithXpos),System.IO.SeekOrigin.Begin);
      write_s_rational(fw,Convert.ToSingle(zenithX));
    }

    if(Convert.ToInt64(zenithYpos) >= 0){
      fw.Seek(Convert.ToInt64(zenithYpos),System.IO.SeekOrigin.Begin);
      write_s_rational(fw,Convert.ToSingle(zenithY));
    }
    fw.Close();
    fw = null;
  }catch(System.Exception){
    if(fw != null)fw.Close();
    return false;
  }
  return true;
}
public void SetTexture(byte[] buf) {
    GameObject go = GameObject.Find("PanoramaSphere");
    // The zenith is read from the raw bytes before decoding, so the tilt is already set when the
    // image appears.
    setSphereZenith(go, buf);

    // Only the first call replaces the material texture with a new empty Texture2D. LoadImage then
    // resizes and refills that same texture on this and every later call.
    if(firstTexture == true){
        go.renderer.material.mainTexture = new Texture2D(0,0);
        firstTexture = false;
    }

    ((Texture2D)go.renderer.material.mainTexture).LoadImage(buf);
    go.renderer.material.mainTexture.wrapMode = TextureWrapMode.Repeat;
}
}
