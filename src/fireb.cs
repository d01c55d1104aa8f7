/*
 * Drives a shared online catalogue of player-built mechanisms stored in a Firebase Realtime
 * Database under the OpenBase126 node, with the Names, Icos, Datas and Bans child nodes. Browsing
 * loads every entry from Names, sorts the name list by date or rating, then fetches icons ten at a
 * time before building one button per entry on the current page. Uploading writes metadata, then
 * the icon, then the data, each step starting only when the previous write succeeds, and deletes
 * all three nodes if any write fails. Ratings are limited to one per local calendar day through a
 * PlayerPrefs timestamp. Most steps show a loading splash and wait two seconds before their
 * request, and a state string stops actions other than closing the rating message while that
 * message is shown.
 */
using System;
using UnityEngine;
using UnityEngine.Advertisements;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SimpleFirebaseUnity;
using UnityEngine.UI;
using System.Text;

/// <summary>
/// Unity component that keeps all browsing, paging, rating and upload state in fields. The
/// asynchronous steps pass their context through these fields, such as temp_name,
/// temp_apparat_name, page_index and ico_index, rather than through parameters, so only one upload,
/// load or icon pass should run at a time.
/// </summary>
public class fireb : MonoBehaviour
{
    // здесь хранится меню в игре, GUI config
    private GameObject all_gui;

    // здесь хранится объект GUI, в котором размещается список механизмов пользователей
    private GameObject users_mechs_gui;
    // ссылка на окно, которое всплывает при ошибке обращения к бд
    private GameObject connect_error_window;
    // ссылка на окно загрузки
    private GameObject loading_splash;
    // сообщение, осталять можно одно сообщение в день
    private GameObject already_rate_mess;
    // если все прошло ОК
    private GameObject sended;
    // сообщения о том, что имя занято
    private GameObject already_name_mess;
    // сообщеиние о ошибке загрузки механизма
    private GameObject load_mech_error;
    // сообщение о том, что у пользователей нет механизмов
    private GameObject no_buildings_mess;
    // префаб кнопки аппаратов пользователей
    public GameObject user_button;

    // индекс страницы со списком механизмов пользователей
    private int page_index = 0;
    // индекс иконок, подгружаемые по 10 штук за раз. Что бы не грузить кучу всего и быстро дисконнектится
    private int next_items_count = 0;
    // максимальная страница, что бы знать, когда заканчивают грузиться механизмы
    private int max_page_index = 10;
    // кнопка влево
    private GameObject left_button;
    // кнопка вправо
    private GameObject right_button;

    // текущая база данных
    private Firebase firebase;

    // retrive all apparats to this base
    private Firebase user_mechs_base;
    // базы данных firebase
    private Firebase names_data_base;
    /// <summary>
    /// Each of these nodes is reached from user_mechs_base: Icos holds one base64 image per name
    /// under the key "ico", and Datas holds the saved mechanism as base64 under "data".
    /// </summary>
    private Firebase icos_base;
    /// <summary>
    /// Points at Names/&lt;name&gt;/rating for the rating change in progress. RateUpdated and
    /// RateError remove their handlers from whichever node this holds when they run.
    /// </summary>
    private Firebase rate_child;
    private Firebase data_base;
    private Firebase bans_data_base;
    // ico child get
    private Firebase ico_child;
    // mech child download
    private Firebase mech;
    // text of rate
    private Text temp_rate_text;
    // temp rate level
    private int temp_rate_int = 0;
    // данные подгружены с базы данных, и хранятся в переменной apparats в виде строк и данных типа object
    Dictionary<string, object> apparats = new Dictionary<string, object>();
    // apparats names into array
    Dictionary<string, object> apparats_names = new Dictionary<string, object>();
    // достает иконки. Пересоздается каждый раз при обращении к базе данных
    // максимальное количество приравнивается к 10, для того, что бы не около мертворожденных групп
    Texture2D[] icos_t = new Texture2D[10];
    // get apparat data
    Dictionary<string, object> apparat_data = new Dictionary<string, object>();

    //param info in users apparats
    public List<string> names = new List<string>();
    // индекс иконок пользователей, того, что бы в onvalue их правильно подставить
    private int ico_index = 0;
    // temp name loaded apparat
    private string temp_apparat_name;
    // получаем доступ к главной камере
    private GameObject cam;
    // могу ли я оценить контент?
    private bool can_rate = false;
    // время последнего запроса
    private DateTime last_time;
    // переменная состояния, что бы не обрабатывали повторные нажатия и т.д.
    private string state = "main";
    // имя публикатора
    private string sender_name;
    // ссылка на инпут, куда вводится имя публикатора
    private InputField input_name;
    //текстовая локализация
    private localise loc;
    // temporary sender text
    private string created_text;
    // rat peer need to 
    private int rat = 2;
    // имя сохраняемого механизма
    private string temp_name;

    // Rating
    private Firebase rating;
    // text of data
    private string bytes_data;
    // text of ico
    private string icos;
    // temp FileStream
    private FileStream file;
    // temp data
    private byte[] data;
    // temp ico data
    private byte[] ico;

    /// <summary>
    /// Fallback icon, used when an entry has no icon node or its text cannot be decoded, so every
    /// slot in icos_t still holds a texture for PaintGui.
    /// </summary>
    public Texture2D tr_err;
    // window if banned
    private GameObject ban_mess_window;

    // temp setter
    private List<string> all_names = new List<string>(0);
    /// <summary>
    /// Full Names snapshot as a map from mechanism name to its metadata map, filled by
    /// GetMechsNamesNewReady. GetBuildingsByID filters it, and all_count holds its entry count.
    /// </summary>
    private Dictionary<string,object> all_names_dict;
    private int all_count;

    /// <summary>
    /// Awake has already run by this point, so the GUI references exist before any request can
    /// finish. The root handlers wired here are the ones removed in OnDisable.
    /// </summary>
    void Start()
    {
        firebase = Firebase.CreateNew("YOUR_FIREBASE_PROJECT_ID.firebaseio.com", string.Empty);

        firebase.OnGetSuccess += GetOKHandler;
        firebase.OnGetFailed += GetFailHandler;

        firebase.OnUpdateSuccess += SetOKHandler;
        firebase.OnUpdateFailed += SetFailHandler;

        firebase.OnPushSuccess += PushOKHandler;
        firebase.OnPushFailed += PushFailHandler;
        // OpenBase126 - здесь хранятся все механизм от всех пользователей
        user_mechs_base = firebase.Child("OpenBase126", false);

        // Only these two handlers are attached to OpenBase126 itself. The browsing path reads
        // Names directly and does not request this node.
        user_mechs_base.OnGetSuccess += GetMechsReady;
        user_mechs_base.OnGetFailed += GetMechsError;
        // put down few levels
        names_data_base = user_mechs_base.Child("Names", false);
        names_data_base.OnGetFailed += GetMechsNamesError;
        names_data_base.OnGetSuccess += GetMechsNamesNewReady;

        bans_data_base = user_mechs_base.Child("Bans", false);
        // иконки те же иконки, содержат название и строковый формат png
        icos_base = user_mechs_base.Child("Icos", false);
        // сами данные мехов из игры
        data_base = user_mechs_base.Child("Datas", false);
    }

    /// <summary>
    /// Looks up every window under the object tagged "GUI" by its child path. A renamed child makes
    /// Find return null, and the following .gameObject call then throws. CheckTime runs here, so
    /// can_rate is decided once when the component wakes.
    /// </summary>
    void Awake()
    {
        // получаем ссылку на гуи
        all_gui = GameObject.FindGameObjectWithTag("GUI");
        // получаем ссылку на гуи, содержащее список объектов, которые есть у пользователей
        users_mechs_gui = all_gui.transform.Find("users_mechs").gameObject;
        // получаем окно ошибки, если нет ответа от сервера
        connect_error_window = all_gui.transform.Find("connect_error").gameObject;
        // получаем окно ДОЗАГРУЗКИ, если нужно показать, что идет загрузка
        loading_splash = all_gui.transform.Find("loading_splash").gameObject;
        // находим камеру со всеми обозревчиками
        cam = GameObject.FindGameObjectWithTag("MainCamera");
        // кнопки вправо-влево
        left_button = users_mechs_gui.transform.Find("left").gameObject;
        right_button = users_mechs_gui.transform.Find("right").gameObject;
        //ís already rate
        already_rate_mess = all_gui.transform.Find("aready_rate").gameObject;
        sended = all_gui.transform.Find("sended").gameObject;
        // имя
        input_name = all_gui.transform.Find("sender_nick/Panel/name").GetComponent<InputField>();
        // сообщение, что имя занято
        already_name_mess = all_gui.transform.Find("name_already").gameObject;
        // сообщеиние о ошибке загрузки механизма
        load_mech_error = all_gui.transform.Find("mech_load_error").gameObject;

        // сообщеиние о ban
        ban_mess_window = all_gui.transform.Find("ban_mess").gameObject;

        // сообщение о том, что у пользователя нет механизмов
        no_buildings_mess = all_gui.transform.Find("no_buildings_mess").gameObject;

        // задаем локализацию
        loc = GameObject.FindGameObjectWithTag("localize").GetComponent<localise>();

        // проверяем время
        CheckTime();
        // get texs
        StartCoroutine("GetTexts");
    }

    /// <summary>
    /// Waits half a second before reading entry 61 of loc.language. PaintGui writes this text
    /// before the colon in each creator label.
    /// </summary>
    IEnumerator GetTexts() {
        yield return new WaitForSeconds(0.5f);
        created_text = loc.language[61];
    }

    // get my mechs
    void GetBuildingsByID(string id) {
        // Resets paging and replaces names and apparats_names with new empty collections, so the
        // filtered result does not change the full list or the full map.
        ClearTempData();
        // Depends on all_names and all_names_dict from an earlier full load by
        // GetMechsNamesNewReady. Keeps only entries whose "id" field, compared as a string, equals
        // the given id. SendMech stores the device identifier in that field.
        for (int i = 0;i < all_names.Count;i++) {
            Dictionary<string, object> temp = all_names_dict[all_names[i]] as Dictionary<string, object>;
            if (temp.ContainsKey("id")) {
                print("iiiiiiidddddd");
                if (temp["id"].ToString() == id) {
                    names.Add(all_names[i]);
                    apparats_names.Add(all_names[i], temp);
                }
            }
        }
        // With no matching entries it only shows the empty message, so the page, icon and sort
        // steps are skipped.
        if (apparats_names.Count == 0) {
            no_buildings_mess.SetActive(true);
        } else GetMyMechs();
    }

    void GetMyMechs() {
        print(apparats_names.Count + " my apparats");
        // max_page_index holds the number of entries to page through, not a page number, and
        // PaintGui and CheckButtons compare indices against it.
        max_page_index = apparats_names.Count;
        SortMechsByDate();
    }

    void CheckBanList(string id) {
        loading_splash.SetActive(true);
        // Reads Bans/<id> shallow, which is enough to tell whether the node exists.
        Firebase temp_data_bans = bans_data_base.Child(id);
        temp_data_bans.OnGetSuccess += CheckBanOk;
        temp_data_bans.OnGetFailed += CheckBanError;
        FirebaseQueue saveMechQueue = new FirebaseQueue();
        saveMechQueue.AddQueueGet(temp_data_bans, FirebaseParam.Empty.Shallow());
    }

    void CheckBanOk(Firebase sender, DataSnapshot snap) {
        loading_splash.SetActive(false);
        // A literal "null" body means the id has no ban entry. The camera then gets BanControl
        // with true, otherwise with false, and the ban window opens. RequireReceiver makes Unity
        // log an error if nothing on the camera handles the message.
        if (snap.RawJson == "null") {
            cam.SendMessage("BanControl", true, SendMessageOptions.RequireReceiver);
        } else {
            cam.SendMessage("BanControl", false, SendMessageOptions.RequireReceiver);
            ban_mess_window.SetActive(true);
        }
    }

    void CheckBanError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
    }

    void GetMechs() {
        loading_splash.SetActive(true);
        StartCoroutine("GetMecsNames");
    }

    /// <summary>
    /// After the two-second splash delay it queues one Get on Names, ordered by key and limited to
    /// the last 1000 keys, so at most 1000 entries are listed.
    /// </summary>
    IEnumerator GetMecsNames() {
        yield return new WaitForSeconds(2);
        FirebaseQueue dataByDataQueue = new FirebaseQueue();
        dataByDataQueue.AddQueueGet(names_data_base, FirebaseParam.Empty.OrderByKey().LimitToLast(1000));
    }

    IEnumerator GetFromBase()
    {
        yield return new WaitForSeconds(2f);
    }
       
    void GetMechsReady(Firebase sender, DataSnapshot snapshot)
    {
    }

    void GetMechsNamesNewReady(Firebase sender, DataSnapshot snapshot)
    {
        // Converts the whole Names snapshot to a map and keeps its keys as the name list for
        // paging and sorting.
        all_names_dict = snapshot.Value<Dictionary<string,object>>();
        all_count = all_names_dict.Count;
        all_names = snapshot.Keys;
        GetAllMechs();
    }

    void GetAllMechs() {
        // Assigns references without copying, so names and all_names are the same list object and
        // sorting names also reorders all_names.
        apparats_names = all_names_dict;
        max_page_index = all_count;
        names = all_names;
        SortMechsByDate();
    }

    void GetMechsNamesError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
    }

    void GetMechsError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
    }
    //обработчик кнопки
    public void CloseConnectError() {
        connect_error_window.SetActive(false);
    }

    IEnumerator IconsSplash() {
        loading_splash.SetActive(true);
        yield return new WaitForSeconds(2);
        GetIcos();
    }

    /// <summary>
    /// Asks for the icon of the entry at page_index + ico_index. A new child reference is made per
    /// request, so ico_child always holds the one in flight.
    /// </summary>
    void GetIcos()
    {
        ico_child = user_mechs_base.Child("Icos/" + names[page_index + ico_index]);
        ico_child.OnGetSuccess += GetIcoReady;
        ico_child.OnGetFailed += GetIcosError;
        FirebaseQueue icoByDataQueue = new FirebaseQueue();
        icoByDataQueue.AddQueueGet(ico_child);
    }

    void GetIcoReady(Firebase sender, DataSnapshot snapshot)
    {
        // Handlers come off first because ico_child is replaced on the next request, and leaving
        // them attached would keep subscribing to old references.
        ico_child.OnGetSuccess -= GetIcoReady;
        ico_child.OnGetFailed -= GetIcosError;
        Dictionary<string, object> iconData = snapshot.Value<Dictionary<string, object>>();
        Texture2D ico_load = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        if (snapshot.RawJson != "null")
        {
            try
            {
                // FormatException covers text that is not valid base64, and InvalidCastException
                // is caught alongside it. In each caught case the fallback icon takes the slot.
                ico_load.LoadImage(Convert.FromBase64String(iconData["ico"].ToString()));
            }
            catch (OverflowException)
            {
                ico_load = tr_err;
            }
            catch (FormatException)
            {
                ico_load = tr_err;
            }
            catch (InvalidCastException)
            {
                ico_load = tr_err;
            }
        }
        else
        {
            ico_load = tr_err;
        }
        // Icons go into icos_t in page order. PaintGui reads them back in the same order after
        // ico_index is reset to 0.
        icos_t[ico_index] = ico_load;
        ico_index++;
        // Fetches the next icon until ten are loaded or the entries run out. For example, with 23
        // entries and page_index 20, icons 20, 21 and 22 load, and the chain stops when ico_index
        // reaches 3, since 3 + 20 is not below 23.
        if (ico_index < 10 && ico_index + page_index < max_page_index)
        {
            GetIcos();
        }
        else
        {
            ico_index = 0;
            CheckButtons();
        }
    }

    void GetIcosError(Firebase sender, FirebaseError err)
    {
        // On failure the chain stops, leaving icos_t partly refilled, and the list is not drawn.
        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
        ico_child.OnGetSuccess -= GetIcoReady;
        ico_child.OnGetFailed -= GetIcosError;
    }
    //устанавливаем состояние кнопок. Если не максимум и не минимум, то включаем обе кнопки GUI
    void CheckButtons() {
        // Both buttons start visible and are then hidden by the checks. With 25 entries: page 0
        // hides left, page 10 shows both, and page 20 hides right because 30 >= 25.
        left_button.SetActive(true);
        right_button.SetActive(true);
        // Old buttons are removed before PaintGui adds the new page, so pages never mix.
        ClearGUI();
        if (page_index == 0)
        {
            left_button.SetActive(false);
        }
        if (page_index + 10 >= max_page_index)
        {
            right_button.SetActive(false);
        }

        if (max_page_index < 10)
        {
            right_button.SetActive(false);
        }

        PaintGui();
    }

    void PaintGui() {
        // циклом проходим по загружаемым данным, что бы показать на гуи доступны механизмы от пользователей
        for (int i = page_index; i < page_index + 10; i++)
        {
            if (i < max_page_index)
            {
                // Each button reads the metadata map for its name from apparats_names. Whichever
                // set is loaded, the full one or the filtered one, names and apparats_names must
                // hold the same keys.
                Dictionary<string, object> temp = apparats_names[names[i]] as Dictionary<string, object>;
                GameObject btn = Instantiate(user_button);
                btn.transform.SetParent(users_mechs_gui.transform.Find("scroll/buttons"));
                btn.transform.localScale = Vector3.one;
                Text apparat_name = btn.transform.Find("name").GetComponent<Text>();

                apparat_name.text = names[i];

                Text rating_text = btn.transform.Find("rait").GetComponent<Text>();
                if (temp.ContainsKey("rating"))
                {
                    long rate_l = Convert.ToInt64(temp["rating"]);
                    rating_text.text = rate_l.ToString();
                }
                else
                {
                    rating_text.text = "0";
                }

                Text user_creation_data_text = btn.transform.Find("img/data").GetComponent<Text>();
                // A data_creation value is accepted only when its string has exactly 20
                // characters. Anything else, or a missing field, shows a fixed early fallback
                // date. SortMechsByDate applies the same rule, so display and order agree.
                long temp_l = 1;
                if (temp.ContainsKey("data_creation"))
                {
                    if (temp["data_creation"].ToString().Length == 20)
                    {
                        temp_l = Convert.ToInt64(temp["data_creation"]);
                    } else
                    {
                        temp_l = new DateTime(1900, 1, 1).ToBinary();
                    }
                }
                else {
                    temp_l = new DateTime(1900, 1, 1).ToBinary();
                }
                user_creation_data_text.text = DateTime.FromBinary(temp_l).ToString();
                Text creator_name = btn.transform.Find("creator").GetComponent<Text>();
                if (temp.ContainsKey("creator_name"))
                {
                    creator_name.text = created_text + ":" + temp["creator_name"].ToString();
                }
                else {
                    creator_name.text = "error";
                }
                // ico_index goes up in step with i - page_index, so button k on the page takes the
                // k-th icon that GetIcoReady stored.
                Texture2D ico = icos_t[ico_index];
                ico_index++;
                // The sprite covers the whole texture with a centred pivot, so each icon keeps its
                // own size, including the fallback.
                Sprite my_sprite = Sprite.Create(ico, new Rect(0.0f, 0.0f, ico.width, ico.height), new Vector2(0.5f,0.5f));
                btn.transform.Find("Image").GetComponent<Image>().sprite = my_sprite;
            }
        }
        // Reset here so the next fetch pass and the next draw both start at slot 0.
        ico_index = 0;
        users_mechs_gui.SetActive(true);
        loading_splash.SetActive(false);
        StartCoroutine("ScrollToTop");
    }

    /// <summary>
    /// Sets normalizedPosition to (0, 1), the top of a Unity ScrollRect, after a short wait so the
    /// new buttons are already in the content when it scrolls.
    /// </summary>
    IEnumerator ScrollToTop() {
        yield return new WaitForSeconds(0.1f);
        users_mechs_gui.transform.Find("scroll").GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 1);
    }

    void LeftPage() {
        if (state == "main")
        {
            loading_splash.SetActive(true);
            // Page indices move in steps of ten, matching the size of icos_t. No bound check is
            // made here, since CheckButtons hides a button whenever its step would leave the list.
            page_index -= 10;
            StartCoroutine("IconsSplash");
        }
    }

    void RightPage() {
        if (state == "main")
        {
            loading_splash.SetActive(true);
            page_index += 10;
            StartCoroutine("IconsSplash");
        }
    }

    void ClearGUI() {
        // Unity's Destroy takes effect at the end of the frame, so removing children while looping
        // over the transform does not disturb the loop.
        foreach (Transform trans in users_mechs_gui.transform.Find("scroll/buttons"))
        {
            Destroy(trans.gameObject);
        }
    }

    void ClearTempData() {
        page_index = 0;
        ClearGUI();
        connect_error_window.SetActive(false);
        users_mechs_gui.SetActive(false);

        names = new List<string>(0);

        apparats_names = new Dictionary<string, object>(0);
    }

    /// <summary>
    /// Unlike ClearTempData, this leaves the two maps null rather than empty, so the list has to be
    /// reloaded from the database before it can be sorted or drawn again.
    /// </summary>
    void ClearData() {
        page_index = 0;
        ClearGUI();
        connect_error_window.SetActive(false);
        users_mechs_gui.SetActive(false);

        all_names_dict = null;

        apparats_names = null;
    }

    void SortMechsByRating() {
        if (state == "main")
        {
            // Bubble sort that moves higher ratings forward, giving a descending order. For
            // ratings [3, 5, 1], the first pass gives [5, 3, 1].
            for (int x = 0; x < names.Count; x++)
            {
                for (int i = 0; i < names.Count - x - 1; i++)
                {
                    Dictionary<string, object> temp_d1 = apparats_names[names[i]] as Dictionary<string, object>;
                    Dictionary<string, object> temp_d2 = apparats_names[names[i + 1]] as Dictionary<string, object>;
                    // Entries without a rating get 0 written into the shared metadata map. This
                    // also means RatingPluse and RatingMinus later find the key.
                    if (!temp_d1.ContainsKey("rating"))
                    {
                        temp_d1.Add("rating", 0);
                    }
                    if (!temp_d2.ContainsKey("rating"))
                    {
                        temp_d2.Add("rating", 0);
                    }
                    if (Convert.ToInt32(temp_d1["rating"]) < Convert.ToInt32(temp_d2["rating"]))
                    {
                        string temp = names[i];
                        names[i] = names[i + 1];
                        names[i + 1] = temp;
                    }
                }
            }
            page_index = 0;
            StartCoroutine("IconsSplash");
        }
    }

    void SortMechsByDate() {
        if (state == "main")
        {
            // Bubble sort with newest first: two neighbours are swapped when the left one's date
            // is earlier. Dates that fail the 20-character check sort to the end.
            for (int x = 0; x < names.Count; x++)
            {
                for (int i = 0; i < names.Count - x - 1; i++)
                {
                    Dictionary<string, object> temp_d1 = apparats_names[names[i]] as Dictionary<string, object>;
                    Dictionary<string, object> temp_d2 = apparats_names[names[i + 1]] as Dictionary<string, object>;
                    long temp_l1 = 0;
                    if (temp_d1.ContainsKey("data_creation"))
                    {
                        if (temp_d1["data_creation"].ToString().Length == 20)
                        {
                            temp_l1 = Convert.ToInt64(temp_d1["data_creation"]);
                        }
                        else {
                            temp_l1 = new DateTime(1900, 1, 1).ToBinary();
                        }
                    } else {
                        temp_l1 = new DateTime(1900, 1, 1).ToBinary();
                    }

                    long temp_l2 = 0;
                    if (temp_d2.ContainsKey("data_creation"))
                    {
                        if (temp_d2["data_creation"].ToString().Length == 20)
                        {
                            temp_l2 = Convert.ToInt64(temp_d2["data_creation"]);
                        } else {
                            temp_l2 = new DateTime(1900, 1, 1).ToBinary();
                        }
                    } else {
                        temp_l2 = new DateTime(1900, 1, 1).ToBinary();
                    }
                    DateTime date1 = DateTime.FromBinary(temp_l1);
                    DateTime date2 = DateTime.FromBinary(temp_l2);
                    if (date1 < date2)
                    {
                        string temp = names[i];
                        names[i] = names[i + 1];
                        names[i + 1] = temp;
                    }
                }
            }
            print(names.Count);
            page_index = 0;
            // Each sort resets to the first page and starts the icon chain, which ends in the
            // redraw.
            StartCoroutine("IconsSplash");
        }
    }

    // загружаем аппарат пользователя
    void LoadApparat(string apparat_name) {
        if (state == "main")
        {
            // The name is kept in a field because the coroutine started by name cannot take it as
            // an argument, and LoadApp and LoadingApparat read it later.
            temp_apparat_name = apparat_name;
            StartCoroutine("LoadAppSplash");
        }
    }

    IEnumerator LoadAppSplash() {
        loading_splash.SetActive(true);
        yield return new WaitForSeconds(2);
        LoadApp();
    }

    void LoadApp()
    {
        // Reads Datas/<name>, whose "data" value MechLoaded keeps in apparat_data.
        mech = data_base.Child(temp_apparat_name);
        mech.OnGetSuccess += MechLoaded;
        mech.OnGetFailed += MechLoadError;
        FirebaseQueue dataByDataQueue = new FirebaseQueue();
        dataByDataQueue.AddQueueGet(mech);
    }

    void MechLoaded(Firebase sender, DataSnapshot snapshot) {
        apparat_data = snapshot.Value<Dictionary<string, object>>();
        LoadingApparat();
    }

    void MechLoadError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        load_mech_error.SetActive(true);
        loading_splash.SetActive(false);
    }
    // производим загрузку
    void LoadingApparat()
    {
        // выключаем само окно, очищаем
        users_mechs_gui.SetActive(false);
        ClearGUI();
        // If decoding raises ArgumentNullException, the empty array stays and an empty file is
        // written.
        byte[] temp_bytes = new byte[0];
        try {
            temp_bytes = Convert.FromBase64String(apparat_data["data"].ToString());
        }
        catch (ArgumentNullException) {
            print("data error");
        }

        // The download is written to a fixed file under saves1, so each load replaces the one
        // before. The camera is then given the display name, and then "Loading" with that file's
        // stem.
        FileStream file_1 = File.Create(Application.persistentDataPath + "/saves1/tempory_user_mech.gn");
        file_1.Write(temp_bytes, 0, temp_bytes.Length);
        file_1.Close();
        loading_splash.SetActive(false);
        cam.SendMessage("SetLoadedApparatName", temp_apparat_name, SendMessageOptions.RequireReceiver);
        cam.SendMessage("Loading", "tempory_user_mech", SendMessageOptions.RequireReceiver);
    }

    // если все удачно, то поставить оценку
    void RatingPluse(string name)
    {
        if (state == "main")
        {
            if (can_rate)
            {
                // The day's rating is spent and stored in PlayerPrefs as a UTC binary timestamp
                // before the write is sent, so a failed write still uses it up.
                can_rate = false;
                PlayerPrefs.SetString("LastTime", DateTime.UtcNow.ToBinary().ToString());
                rate_child = names_data_base.Child(name + "/rating");
                Dictionary<string, object> temp = apparats_names[name] as Dictionary<string, object>;
                // Works from the locally held rating plus one, not from a fresh read of the
                // database, and writes that value to Names/<name>/rating.
                int rate_i = Convert.ToInt32(temp["rating"]);
                rate_i += 1;
                temp_rate_int = rate_i;
                // Finds the visible button whose name label matches, so its rating text can be
                // updated. temp_rate_text keeps its last value when no button matches.
                foreach (Transform child in users_mechs_gui.transform.Find("scroll/buttons"))
                {
                    if (child.Find("name").GetComponent<Text>().text == name)
                    {
                        temp_rate_text = child.Find("rait").GetComponent<Text>();
                    }
                }

                rate_child.SetValue(rate_i);
                // The label is updated right after SetValue, before any success callback, and
                // RateUpdated writes the same value again.
                if (temp_rate_text != null)
                {
                    temp_rate_text.text = temp_rate_int.ToString();
                }
                rate_child.OnSetSuccess += RateUpdated;
                rate_child.OnSetFailed += RateError;
            }
            else
            {
                // This state shows the message and blocks other gated actions until
                // CloseAlreadyMess sets it back to "main".
                state = "already_mess";
                already_rate_mess.SetActive(true);
            }
        }
    }

    void RatingMinus(string name)
    {
        if (state == "main")
        {
            if (can_rate)
            {
                can_rate = false;
                PlayerPrefs.SetString("LastTime", DateTime.UtcNow.ToBinary().ToString());
                rate_child = names_data_base.Child(name + "/rating");
                Dictionary<string, object> temp = apparats_names[name] as Dictionary<string, object>;

                // Same steps as RatingPluse with minus one, except the label changes only in
                // RateUpdated, after a successful write.
                int rate_i = Convert.ToInt32(temp["rating"]);
                rate_i -= 1;
                temp_rate_int = rate_i;
                foreach (Transform child in users_mechs_gui.transform.Find("scroll/buttons"))
                {
                    if (child.Find("name").GetComponent<Text>().text == name)
                    {
                        temp_rate_text = child.Find("rait").GetComponent<Text>();
                    }
                }

                rate_child.OnSetSuccess += RateUpdated;
                rate_child.OnSetFailed += RateError;
                rate_child.SetValue(rate_i);
            }
            else {
                state = "already_mess";
                already_rate_mess.SetActive(true);
            }

        }
    }

    void RateUpdated(Firebase sender, DataSnapshot snapshot)
    {
        if (temp_rate_text != null)
        {
            temp_rate_text.text = temp_rate_int.ToString();
        }
        rate_child.OnSetSuccess -= RateUpdated;
        rate_child.OnSetFailed -= RateError;
    }

    void RateError(Firebase sender, FirebaseError err)
    {
        connect_error_window.SetActive(true);
        users_mechs_gui.SetActive(false);
        loading_splash.SetActive(false);
        rate_child.OnSetSuccess -= RateUpdated;
        rate_child.OnSetFailed -= RateError;
    }

    // close already rate splash
    void CloseAlreadyMess() {
        if (state == "already_mess")
        {
            already_rate_mess.SetActive(false);
            state = "main";
        }
    }

    void CheckTime() {
        // NtpTime returns the device's local clock, so this check relies on device time only.
        DateTime dtime = NtpTime();
        // The first run stores a timestamp and allows rating at once.
        if (!PlayerPrefs.HasKey("LastTime")) {
            PlayerPrefs.SetString("LastTime", DateTime.UtcNow.ToBinary().ToString());
            can_rate = true;
        } else
        {
            long temp = Convert.ToInt64(PlayerPrefs.GetString("LastTime"));
            last_time = DateTime.FromBinary(temp).ToLocalTime();
            // Compares year, then month, then day, so rating opens again on any later calendar
            // day, not after 24 hours. For example, a stored day 15 and a current day 16 in the
            // same month and year pass the day check.
            if (last_time.Year < dtime.Year)
            {
                can_rate = true;
            } else if (last_time.Month < dtime.Month)
            {
                can_rate = true;
            } else if (last_time.Day < dtime.Day)
            {
                can_rate = true;
            }
        }
    }

    public static DateTime NtpTime()
    {
        return DateTime.Now;
    }

    public static DateTime LocalTime()
    {
        return DateTime.Now;
    }

    // set sender name into local text
    void SetSenderName()
    {
        sender_name = input_name.text;
        // The typed name is stored before the fallback is applied, so an empty field is saved as
        // empty while the upload uses "constructor" plus a random number below 1000000.
        PlayerPrefs.SetString("creator_name", sender_name);
        if (sender_name == string.Empty) sender_name = "constructor" + UnityEngine.Random.Range(0, 1000000).ToString();
    }

    // focus input
    void FocusInput() {
        if (PlayerPrefs.HasKey("creator_name"))
        {
            input_name.text = PlayerPrefs.GetString("creator_name");
        }
    }

    // send mech
    void SetMech(string mech_name) {
        temp_name = mech_name;
        StartCoroutine("SetMechSplash");
    }

    IEnumerator SetMechSplash() {
        loading_splash.SetActive(true);
        yield return new WaitForSeconds(2);
        SetMechSet();
    }

    void SetMechSet() {
        Firebase temporyChild = names_data_base.Child(temp_name);
        temporyChild.OnGetSuccess += CheckOk;
        temporyChild.OnGetFailed += CheckError;
        FirebaseQueue saveMechQueue = new FirebaseQueue();
        saveMechQueue.AddQueueGet(temporyChild);
    }

    void CheckOk(Firebase sender, DataSnapshot snap)
    {
        // A "null" body means the name is free in Names. Otherwise a random number from 0 to
        // 999999 is appended, both local files are renamed to match, and the check starts again
        // with the new name. The loop repeats until a free name is found.
        if (snap.RawJson == "null")
        {
            SendMech();
        }
        else
        {
            string new_name = UnityEngine.Random.Range(0, 1000000).ToString();
            File.Move(Application.persistentDataPath + "/saves1/" + temp_name + ".jpg", Application.persistentDataPath + "/saves1/" + temp_name + new_name + ".jpg");
            File.Move(Application.persistentDataPath + "/saves1/" + temp_name + ".gn", Application.persistentDataPath + "/saves1/" + temp_name + new_name + ".gn");
            temp_name = temp_name + new_name;
            SetMech(temp_name);
        }
    }

    void CheckError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
    }
    // send to data base
    void SendMech()
    {
        // Both files are read fully into memory and base64-encoded. The icon text waits in icos
        // until SendIco runs.
        data = File.ReadAllBytes(Application.persistentDataPath + "/saves1/" + temp_name + ".gn");
        bytes_data = Convert.ToBase64String(data);

        ico = File.ReadAllBytes(Application.persistentDataPath + "/saves1/" + temp_name + ".jpg");
        icos = Convert.ToBase64String(ico);

        Dictionary<string, object> post = new Dictionary<string, object>();
        post.Add("name", temp_name);
        // The creation time is stored as the string form of DateTime.Now.ToBinary(), which
        // PaintGui and SortMechsByDate turn back into a date with DateTime.FromBinary. The rating
        // starts at 1, and id holds the device identifier that GetBuildingsByID filters on.
        post.Add("data_creation", DateTime.Now.ToBinary().ToString());
        post.Add("id", SystemInfo.deviceUniqueIdentifier);
        post.Add("rating", 1);
        post.Add("creator_name", sender_name);

        Firebase temporyChild = names_data_base.Child(temp_name);
        temporyChild.OnSetSuccess += SendMechOk;
        temporyChild.OnSetFailed += MechError;
        FirebaseQueue saveMechQueue = new FirebaseQueue();
        saveMechQueue.AddQueueSet(temporyChild, post);
    }

    /// <summary>
    /// Shared failure handler for all three writes. It queues deletes for Names, Icos and Datas
    /// under the current name, whichever of them were written, so a partly finished upload is
    /// removed.
    /// </summary>
    void MechError(Firebase sender, FirebaseError err)
    {
        print(err.Message);
        loading_splash.SetActive(false);
        // remove mech
        Firebase temporyChild_del = names_data_base.Child(temp_name);
        FirebaseQueue saveMechQueue_del = new FirebaseQueue();
        saveMechQueue_del.AddQueueDelete(temporyChild_del, FirebaseParam.Empty);

        Firebase temporyChild_ico = icos_base.Child(temp_name);
        FirebaseQueue saveMechQueue_ico = new FirebaseQueue();
        saveMechQueue_ico.AddQueueDelete(temporyChild_ico, FirebaseParam.Empty);

        Firebase temporyChild_ico_d = data_base.Child(temp_name);
        FirebaseQueue saveMechQueue_ico_d = new FirebaseQueue();
        saveMechQueue_ico_d.AddQueueDelete(temporyChild_ico_d, FirebaseParam.Empty);

        connect_error_window.SetActive(true);
        loading_splash.SetActive(false);
    }

    /// <summary>
    /// The metadata write succeeded, so the icon is sent next. Datas is written only after Icos
    /// succeeds.
    /// </summary>
    void SendMechOk(Firebase sender, DataSnapshot snapshot)
    {
        loading_splash.SetActive(false);
        // load Ico
        SendIco();
    }
    // load ico data
    void SendIco()
    {
        print("SetIco");
        Dictionary<string, object> post_bytes = new Dictionary<string, object>();
        post_bytes.Add("ico", icos);
        Firebase temporyChild_ico = icos_base.Child(temp_name);
        temporyChild_ico.OnSetSuccess += IcoOk;
        temporyChild_ico.OnSetFailed += MechError;
        FirebaseQueue saveMechQueue_ico = new FirebaseQueue();
        saveMechQueue_ico.AddQueueSet(temporyChild_ico, post_bytes);
    }

    void IcoOk(Firebase sender, DataSnapshot snapshot)
    {
        SendData();
    }

    void SendData()
    {
        print("SetData");
        Dictionary<string, object> post_bytes = new Dictionary<string, object>();
        post_bytes.Add("data", bytes_data);
        Firebase temporyChild_data = data_base.Child(temp_name);
        temporyChild_data.OnSetSuccess += DataOk;
        temporyChild_data.OnSetFailed += MechError;
        FirebaseQueue saveMechQueue_data = new FirebaseQueue();
        saveMechQueue_data.AddQueueSet(temporyChild_data, post_bytes);
    }

    void DataOk(Firebase sender, DataSnapshot snapshot)
    {
        print("ok");
        loading_splash.SetActive(false);
        sended.SetActive(true);
    }

    /// <summary>
    /// Removes only the root handlers added in Start, so a disabled component stops receiving them.
    /// Handlers on child references are removed in their own callbacks.
    /// </summary>
    void OnDisable()
    {
        firebase.OnGetSuccess -= GetOKHandler;
        firebase.OnGetFailed -= GetFailHandler;

        firebase.OnUpdateSuccess -= SetOKHandler;
        firebase.OnUpdateFailed -= SetFailHandler;

        firebase.OnPushSuccess -= PushOKHandler;
        firebase.OnPushFailed -= PushFailHandler;
    }

    void GetOKHandler(Firebase sender, DataSnapshot snapshot)
    {
    }

    void GetFailHandler(Firebase sender, FirebaseError err)
    {
    }

    void SetOKHandler(Firebase sender, DataSnapshot snapshot)
    {
    }

    void SetFailHandler(Firebase sender, FirebaseError err)
    {
    }

    void DelOKHandler(Firebase sender, DataSnapshot snapshot)
    {
    }

    void DelFailHandler(Firebase sender, FirebaseError err)
    {
    }

    void PushOKHandler(Firebase sender, DataSnapshot snapshot)
    {
    }

    void PushFailHandler(Firebase sender, FirebaseError err)
    {
    }

    void DoDebug(string str)
    {
    }

}
