/*
 * Holds a fixed, Spanish-language table of well-known process names, each mapped to a display
 * name, what the process does, what closing it costs, a category and a risk label. It also holds
 * two name sets: processes the monitor must never close, and script or language runtimes. Build
 * fills a case-insensitive dictionary through two local helpers: one stamps a Windows part as
 * protected with the shared cannot-close sentence, and the other takes every field. The static
 * field Known stores that dictionary once, and Lookup is the only way to read it. NeverClose and
 * ScriptHosts are separate sets that are not derived from the dictionary, so adding a name to one
 * adds it to nothing else. All three collections compare names ordinally ignoring case, so a name
 * must match a key exactly apart from letter case.
 */
namespace Fortress.Core.Monitor;

/// <summary>
/// Explanations for the processes that people ask about most. They are shipped in the
/// binary rather than in a data file, so the EXE alone can explain them and still works
/// without a connection.
///
/// <see cref="NeverClose"/> lists the processes that must never be stopped from the monitor.
/// </summary>
public static class ProgramCatalog
{
    // Every entry answers the same two questions, in plain language: what the program is
    // for, and what happens if it is stopped. Risk is said one way everywhere:
    // Safe, Careful, Protected.
    public const string Protected = "protected";
    public const string Careful = "careful";
    public const string Safe = "safe";

    // For a program that the catalog cannot explain.
    public const string Unknown = "unknown";

    // Same string in every entry below, so it is a constant: else the System line is one edit
    // away from saying something different.
    private const string NoTocar = "No se puede cerrar: Windows lo necesita para funcionar.";
    /// <summary>
    /// SinGuardar is shared by editors and office programs, where closing drops unsaved work, and
    /// Vuelve by processes that Windows restarts by itself. An entry whose consequence differs,
    /// such as the Start menu one, passes its own sentence instead of these.
    /// </summary>
    private const string SinGuardar = "Se cierra al instante: lo que no hayas guardado en él se pierde.";
    private const string Vuelve = "No pierdes nada: Windows lo vuelve a abrir solo cuando hace falta.";

    /// <summary>
    /// Matches the name whole, folding only letter case: "CHROME.EXE" finds the chrome.exe entry,
    /// while "chrome" or a full path ending in chrome.exe finds nothing, because no extension is
    /// added and no folder is stripped. A missing name yields the default value instead of
    /// throwing. Build never stores the Unknown label in an entry, so that missing result is how a
    /// caller learns the program has no explanation.
    /// </summary>
    public static CatalogEntry? Lookup(string exe) => Known.GetValueOrDefault(exe);

    /// <summary>
    /// Runs once, from the initializer of Known. Static initializers run in textual order, so
    /// NeverClose and ScriptHosts already exist when it runs, although Build reads neither. The
    /// text constants it uses are compile-time values and need no initialization.
    /// </summary>
    private static Dictionary<string, CatalogEntry> Build()
    {
        // OrdinalIgnoreCase compares character codes without culture rules, so it folds letter
        // case but not accents. A key written with an accent would match only a process name
        // carrying that same accent.
        var d = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);

        // Shorthand for a Windows part that cannot be stopped: it always writes the NoTocar
        // consequence, the category windows and the Protected label, so only the key, display name
        // and description vary per call. Assigning through the indexer means a repeated key
        // silently replaces the earlier entry instead of throwing, so the last call for a name
        // wins.
        void W(string exe, string name, string what) =>
            d[exe] = new CatalogEntry(name, what, NoTocar, "windows", Protected);

        // General form, where the caller supplies every field. The last parameter receives the
        // risk label, Safe or Careful in every call below. The fourth receives the category, which
        // is free text with no constant, so a misspelled category quietly becomes a new one.
        void A(string exe, string name, string what,
            string ifClosed, string category, string advice) =>
            d[exe] = new CatalogEntry(name, what, ifClosed, category, advice);

        // Windows and its runtimes.
        W("System", "Núcleo de Windows",
            "El corazón de Windows: maneja la memoria, los discos y los aparatos conectados.");
        // This key and its three neighbours have no .exe suffix. Because Lookup adds no extension,
        // they match only a process reported under exactly that bare name, case aside.
        W("Registry", "Registro de Windows",
            "Guarda en memoria la configuración de Windows y de los programas.");
        W("Memory Compression", "Compresión de memoria",
            "Aprieta la memoria que no se está usando para que entren más programas.");
        W("Secure System", "Sistema seguro de Windows",
            "Parte protegida de Windows que guarda contraseñas y llaves.");
        W("smss.exe", "Administrador de sesiones", "Arranca Windows y las sesiones de cada persona.");
        W("csrss.exe", "Subsistema de Windows",
            "Maneja las ventanas de consola y el cierre de sesión.");
        W("wininit.exe", "Inicio de Windows",
            "Arranca los servicios del sistema al encender el equipo.");
        W("winlogon.exe", "Inicio de sesión",
            "Maneja la pantalla de bienvenida, el bloqueo y el cierre de sesión.");
        W("services.exe", "Administrador de servicios", "Enciende y apaga los servicios de Windows.");
        W("lsass.exe", "Seguridad local", "Revisa las contraseñas al entrar y maneja los permisos.");
        W("lsaiso.exe", "Credenciales protegidas", "Guarda las contraseñas en una parte aislada de Windows.");
        // A single key covers every process with this image name, so all instances get the same
        // description whichever services they host.
        W("svchost.exe", "Servicio de Windows",
            "Contenedor donde corren muchos servicios de Windows (red, sonido, actualizaciones, etc.).");
        W("fontdrvhost.exe", "Letras de Windows", "Dibuja los tipos de letra en la pantalla.");
        W("dwm.exe", "Dibujo de ventanas",
            "Dibuja todas las ventanas, sombras y transparencias en la pantalla.");
        W("explorer.exe", "Explorador de Windows",
            "La barra de tareas, el menú Inicio, el escritorio y las carpetas.");
        W("lsm.exe", "Sesiones locales", "Lleva la cuenta de quién está usando el equipo.");
        W("sihost.exe", "Experiencia del escritorio",
            "Maneja el centro de notificaciones y partes del escritorio.");
        W("ctfmon.exe", "Teclado e idioma",
            "Hace funcionar el teclado, el cambio de idioma y la escritura a mano.");
        W("spoolsv.exe", "Cola de impresión", "Manda los documentos a la impresora.");
        W("audiodg.exe", "Sonido de Windows", "Procesa todo el sonido del equipo.");
        W("trustedinstaller.exe", "Instalador de Windows",
            "Instala actualizaciones y partes de Windows. Si gasta, es que está actualizando.");
        W("tiworker.exe", "Actualización de Windows",
            "Prepara e instala actualizaciones. Gasta mucho un rato y después se calma solo.");

        // Seguridad
        W("smartscreen.exe", "SmartScreen",
            "Filtro de Windows que revisa programas y páginas peligrosas.");
        // The Defender entries also go through W, so they carry the windows category and the
        // Protected label even though the comment above groups them apart.
        W("msmpeng.exe", "Antivirus de Microsoft (Defender)",
            "El antivirus que viene con Windows. Si gasta, está revisando archivos.");
        W("mpdefendercoreservice.exe", "Defender (núcleo)", "Parte del antivirus de Microsoft.");
        W("nissrv.exe", "Defender (red)", "Parte del antivirus de Microsoft que revisa la red.");
        W("securityhealthservice.exe", "Seguridad de Windows",
            "Lleva el estado de la protección del equipo.");

        // Máquinas virtuales y este mismo antivirus.
        W("vmcompute.exe", "Máquinas virtuales de Windows",
            "Hace funcionar WSL y las máquinas virtuales.");
        W("vmms.exe", "Hyper-V", "Administra las máquinas virtuales de Hyper-V.");
        // Written directly instead of through W, because W would force the NoTocar sentence and
        // the windows category. These two need their own consequence text and the category
        // fortress, while keeping the Protected label.
        d["fortress.service.exe"] = new CatalogEntry("Servicio de FORTRESS 360",
            "Este antivirus: vigila el equipo, analiza archivos y bloquea ataques.",
            "No se puede cerrar desde aquí: dejarías el equipo sin protección.",
            "fortress", Protected);
        d["fortress360.exe"] = new CatalogEntry("Ventana de FORTRESS 360",
            "La ventana de este antivirus (la que estás viendo).",
            "No se cierra desde aquí: usa el botón de cerrar de la ventana.",
            "fortress", Protected);

        // Lo que Windows abre por sí mismo: se puede cerrar, solo vuelve.
        A("searchhost.exe", "Búsqueda de Windows", "La búsqueda del menú Inicio.",
            Vuelve, "windows", Safe);
        // The indexing helpers share Vuelve, Safe and the windows category. Two of them even share
        // the same description and differ only by key and display name.
        A("searchindexer.exe", "Índice de búsqueda",
            "Recorre tus archivos para que la búsqueda sea rápida. Si gasta, está indexando.",
            Vuelve, "windows", Safe);
        A("searchprotocolhost.exe", "Índice de búsqueda (ayudante)",
            "Lee archivos para el índice de búsqueda.", Vuelve, "windows", Safe);
        A("searchfilterhost.exe", "Índice de búsqueda (filtro)",
            "Lee archivos para el índice de búsqueda.", Vuelve, "windows", Safe);
        // Unlike its neighbours, this entry passes its own consequence sentence rather than
        // Vuelve, while keeping the same Safe label and windows category.
        A("startmenuexperiencehost.exe", "Menú Inicio", "Dibuja el menú Inicio.",
            "El menú Inicio se cierra un momento y vuelve solo.", "windows", Safe);
        A("shellexperiencehost.exe", "Paneles de Windows",
            "Dibuja el calendario, el volumen y otros paneles de la barra de tareas.",
            Vuelve, "windows", Safe);
        A("textinputhost.exe", "Teclado táctil y emojis", "El teclado en pantalla y el panel de emojis.",
            Vuelve, "windows", Safe);
        A("lockapp.exe", "Pantalla de bloqueo", "La pantalla que aparece al bloquear el equipo.",
            Vuelve, "windows", Safe);
        A("runtimebroker.exe", "Permisos de aplicaciones",
            "Revisa los permisos de las aplicaciones de la Tienda (cámara, ubicación…).",
            Vuelve, "windows", Safe);
        A("taskhostw.exe", "Tareas de Windows", "Corre tareas programadas de Windows.",
            Vuelve, "windows", Safe);
        A("backgroundtaskhost.exe", "Tareas en segundo plano",
            "Tareas pequeñas de aplicaciones de Windows.", Vuelve, "windows", Safe);
        A("dllhost.exe", "Ayudante de Windows",
            "Hace trabajos sueltos, como mostrar miniaturas de fotos.", Vuelve, "windows", Safe);
        A("wmiprvse.exe", "Información del sistema",
            "Responde a programas que preguntan datos del equipo. Si gasta mucho, algún programa le pregunta demasiado.",
            Vuelve, "windows", Safe);
        // Careful rather than Safe, because, per its text, closing it also closes the console
        // window that uses it, unlike the restartable helpers above.
        A("conhost.exe", "Ventana de consola",
            "Dibuja una ventana de órdenes (como la de PowerShell).",
            "Se cierra la ventana de órdenes que lo usa.", "windows", Careful);
        A("applicationframehost.exe", "Marco de aplicaciones",
            "El borde de las ventanas de las aplicaciones de la Tienda (Configuración, Calculadora…).",
            "Se cierran esas aplicaciones.", "windows", Careful);
        A("systemsettings.exe", "Configuración", "La ventana de Configuración de Windows.",
            "Se cierra la Configuración.", "windows", Safe);
        // Safe, unlike the Protected health service it pairs with, because its text says only the
        // icon goes away and protection carries on.
        A("securityhealthsystray.exe", "Ícono de Seguridad de Windows", "El escudo al lado del reloj.",
            "Desaparece el ícono hasta reiniciar; la protección sigue igual.", "windows", Safe);
        A("compattelrunner.exe", "Diagnóstico de Microsoft",
            "Revisa la compatibilidad de programas y manda datos de uso a Microsoft.",
            "No pasa nada: vuelve a correr otro día.", "windows", Safe);
        A("mousocoreworker.exe", "Actualización de Windows (revisión)", "Busca actualizaciones de Windows.",
            Vuelve, "windows", Safe);
        A("usocoreworker.exe", "Actualización de Windows (revisión)", "Busca actualizaciones de Windows.",
            Vuelve, "windows", Safe);
        // Careful because, per its text, stopping it leaves an install or uninstall half done.
        A("msiexec.exe", "Instalador de programas",
            "Instala o desinstala un programa.",
            "La instalación que esté en curso queda a medias. Mejor espera a que termine.",
            "windows", Careful);
        A("widgets.exe", "Widgets", "El panel de noticias y clima de Windows.",
            Vuelve, "windows", Safe);
        A("widgetservice.exe", "Widgets (servicio)", "Carga las noticias y el clima del panel de widgets.",
            Vuelve, "windows", Safe);
        A("phoneexperiencehost.exe", "Vincular teléfono", "Conecta tu celular con Windows.",
            "Se corta la conexión con el celular hasta que lo abras de nuevo.", "windows", Safe);
        // The category nube appears only in this entry.
        A("onedrive.exe", "OneDrive", "Sube tus archivos a la nube de Microsoft.",
            "Deja de sincronizar hasta que lo abras de nuevo. No se borra nada.", "nube", Safe);

        // Ventanas donde se trabaja: al cerrarlas se pierde lo no guardado.
        A("windowsterminal.exe", "Terminal de Windows",
            "La ventana donde se escriben órdenes.", SinGuardar, "consola", Careful);
        A("openconsole.exe", "Terminal (consola)", "Parte de la Terminal de Windows.",
            "Se cierra esa pestaña de la terminal.", "consola", Careful);
        // Every entry that uses the shared SinGuardar sentence is also labelled Careful, so the
        // two travel together.
        A("notepad.exe", "Bloc de notas", "Editor de texto simple.", SinGuardar, "oficina", Careful);
        A("mspaint.exe", "Paint", "Programa de dibujo.", SinGuardar, "oficina", Careful);
        A("photos.exe", "Fotos de Windows", "El visor de fotos y videos de Windows.",
            "Se cierra el visor; tus fotos no se tocan.", "multimedia", Safe);
        A("calculatorapp.exe", "Calculadora", "La calculadora de Windows.",
            "Se cierra la calculadora.", "windows", Safe);
        A("snippingtool.exe", "Recortes", "La herramienta para sacar capturas de pantalla.",
            "Se pierde la captura que no hayas guardado.", "windows", Careful);
        A("taskmgr.exe", "Administrador de tareas",
            "La herramienta de Windows para ver lo que consume el equipo.",
            "Se cierra la ventana; no pasa nada.", "windows", Safe);

        // WSL: correr Linux dentro de Windows.
        A("wslhost.exe", "WSL (ayudante)", "Ayuda a correr Linux dentro de Windows.",
            "Se cortan los programas de Linux que estén corriendo.", "desarrollo", Careful);
        A("wsl.exe", "WSL", "Linux dentro de Windows.",
            "Se cortan los programas de Linux que estén corriendo.", "desarrollo", Careful);
        // Like vmmemwsl below, this key has no .exe, so it matches only a process reported under
        // that bare name.
        A("vmmem", "Memoria de WSL o máquina virtual",
            "La memoria que usa Linux (WSL) o una máquina virtual.",
            "Se apaga esa máquina virtual de golpe. Mejor apágala desde adentro.", "desarrollo", Careful);
        A("vmmemwsl", "Memoria de WSL",
            "La memoria que usa Linux dentro de Windows (WSL).",
            "Se apaga Linux de golpe. Mejor usa «wsl --shutdown».", "desarrollo", Careful);

        // Navegadores: muchos procesos por pestaña. Cerrarlos de golpe cierra todo.
        A("msedge.exe", "Microsoft Edge",
            "Navegador de internet. Cada pestaña y extensión corre por separado, por eso aparecen varios.",
            "Se cierran todas sus pestañas (casi siempre las recupera al abrirlo).", "navegador", Careful);
        // Careful because its consequence depends on whichever program embeds it, which may go
        // blank or close.
        A("msedgewebview2.exe", "Ventana web de Edge",
            "Muestra páginas dentro de otros programas (Teams, Outlook, widgets, este antivirus…).",
            "El programa que lo usa puede quedarse en blanco o cerrarse.", "navegador", Careful);
        A("chrome.exe", "Google Chrome",
            "Navegador de internet. Cada pestaña y extensión corre por separado, por eso aparecen varios.",
            "Se cierran todas sus pestañas (casi siempre las recupera al abrirlo).", "navegador", Careful);
        A("firefox.exe", "Mozilla Firefox", "Navegador de internet.",
            "Se cierran todas sus pestañas (casi siempre las recupera al abrirlo).", "navegador", Careful);
        A("brave.exe", "Brave", "Navegador de internet.",
            "Se cierran todas sus pestañas.", "navegador", Careful);
        A("opera.exe", "Opera", "Navegador de internet.",
            "Se cierran todas sus pestañas.", "navegador", Careful);
        A("cytavo_navegador.exe", "Navegador CytaVo", "El navegador de CytaVo.",
            "Se cierran todas sus pestañas.", "navegador", Careful);

        // Desarrollo.
        A("code.exe", "Visual Studio Code",
            "Editor de programas. Usa varios procesos (ventanas, extensiones, terminal).",
            "Se cierra el editor: lo que no guardaste se pierde y se cortan las terminales abiertas.", "desarrollo", Careful);
        A("devenv.exe", "Visual Studio", "Programa para hacer software.", SinGuardar, "desarrollo", Careful);
        // Marked Safe even though a build running at that moment fails. Its text says nothing is
        // lost and the build can simply be repeated.
        A("vbcscompiler.exe", "Compilador de C# (en espera)",
            "Queda prendido después de armar un programa en C#, para que la próxima vez sea más rápido.",
            "No pierdes nada: si estás armando un programa en ese momento, esa armada falla y hay que repetirla.", "desarrollo", Safe);
        A("msbuild.exe", "Armador de programas (MSBuild)",
            "Arma programas de .NET. Puede quedar esperando después de compilar.",
            "Si estás armando un programa, esa armada falla.", "desarrollo", Safe);
        A("dotnet.exe", ".NET", "Corre o arma programas hechos en .NET.",
            "Se corta el programa o la armada que esté corriendo.", "desarrollo", Careful);
        A("node.exe", "Node.js",
            "Corre programas hechos en JavaScript (servidores, herramientas).",
            "Se corta ese programa. Si nadie lo está usando, no pasa nada.", "desarrollo", Careful);
        A("python.exe", "Python", "Corre programas hechos en Python.",
            "Se corta ese programa.", "desarrollo", Careful);
        A("pythonw.exe", "Python (sin ventana)", "Corre un programa de Python en segundo plano.",
            "Se corta ese programa.", "desarrollo", Careful);
        A("java.exe", "Java",
            "Corre programas hechos en Java (por ejemplo Gradle, al armar apps de Android).",
            "Se corta ese programa.", "desarrollo", Careful);
        A("javaw.exe", "Java (sin ventana)", "Corre un programa de Java en segundo plano.",
            "Se corta ese programa.", "desarrollo", Careful);
        A("studio64.exe", "Android Studio", "Programa para hacer apps de Android.",
            SinGuardar, "desarrollo", Careful);
        // Safe because, per its text, the phone connection comes back by itself the next time it
        // is used.
        A("adb.exe", "Conexión con Android (ADB)",
            "Habla con los celulares conectados por cable.", "Se corta la conexión con el celular; vuelve sola al usarla.", "desarrollo", Safe);
        A("dart.exe", "Dart", "Corre o arma programas de Flutter y Dart.",
            "Se corta ese programa o armada.", "desarrollo", Careful);
        A("dartaotruntime.exe", "Dart (herramienta)", "Herramienta de Flutter y Dart.",
            "Se corta esa herramienta.", "desarrollo", Careful);
        A("git.exe", "Git", "Guarda el historial de cambios de un proyecto.",
            "Si estaba guardando algo, puede quedar a medias.", "desarrollo", Careful);
        A("claude.exe", "Claude Code", "El asistente de programación (Claude) que trabaja en tus proyectos.",
            "Se corta la conversación o la tarea que esté haciendo.", "desarrollo", Careful);
        // This key contains a space. It still matches, because keys are compared whole with only
        // letter case folded, so the process name must include both the space and the extension.
        A("docker desktop.exe", "Docker Desktop", "Corre contenedores de programas.",
            "Se detienen los contenedores.", "desarrollo", Careful);

        // Consolas: muchas herramientas las abren por dentro.
        A("powershell.exe", "PowerShell",
            "Ventana o tarea que ejecuta órdenes. Muchas herramientas la abren por dentro.",
            "Se corta la orden que esté ejecutando. Si quedó trabada, es seguro cerrarla.", "consola", Careful);
        // The console hosts here are Careful, and their names also appear in ScriptHosts. That set
        // is separate, so a runtime listed there gets no catalog entry from it, and several names
        // in it, such as py.exe and sh.exe, have none.
        A("pwsh.exe", "PowerShell 7", "Ventana o tarea que ejecuta órdenes.",
            "Se corta la orden que esté ejecutando.", "consola", Careful);
        A("cmd.exe", "Símbolo del sistema", "Ventana o tarea que ejecuta órdenes.",
            "Se corta la orden que esté ejecutando.", "consola", Careful);
        A("wscript.exe", "Guion de Windows", "Ejecuta un guion (.vbs o .js).",
            "Se corta ese guion.", "consola", Careful);
        A("cscript.exe", "Guion de Windows (consola)", "Ejecuta un guion (.vbs o .js).",
            "Se corta ese guion.", "consola", Careful);
        A("bash.exe", "Bash", "Consola de órdenes estilo Linux.",
            "Se corta la orden que esté ejecutando.", "consola", Careful);

        // Oficina.
        A("winword.exe", "Microsoft Word", "Procesador de textos.",
            SinGuardar, "oficina", Careful);
        A("excel.exe", "Microsoft Excel", "Planillas de cálculo.",
            SinGuardar, "oficina", Careful);
        A("powerpnt.exe", "Microsoft PowerPoint", "Presentaciones.",
            SinGuardar, "oficina", Careful);
        A("outlook.exe", "Microsoft Outlook", "Correo y calendario.",
            "Se cierra el correo; los correos sin enviar quedan en borradores.", "oficina", Careful);
        A("olk.exe", "Outlook (nuevo)", "Correo y calendario.",
            "Se cierra el correo.", "oficina", Careful);
        A("onenote.exe", "OneNote", "Cuaderno de notas (guarda solo).",
            "Se cierra; lo escrito ya está guardado.", "oficina", Safe);
        A("acrord32.exe", "Adobe Acrobat Reader", "Lector de PDF.",
            "Se cierran los PDF abiertos.", "oficina", Safe);
        A("acrobat.exe", "Adobe Acrobat", "Lector y editor de PDF.",
            SinGuardar, "oficina", Careful);

        // Comunicación.
        A("ms-teams.exe", "Microsoft Teams", "Chat y reuniones.",
            "Sales de la reunión si estás en una; dejas de recibir mensajes.", "comunicacion", Careful);
        // The category is spelled comunicacion, without an accent, in each entry of this group. A
        // new entry spelled differently would produce a separate category string.
        A("teams.exe", "Microsoft Teams (clásico)", "Chat y reuniones.",
            "Sales de la reunión si estás en una; dejas de recibir mensajes.", "comunicacion", Careful);
        A("zoom.exe", "Zoom", "Reuniones por video.",
            "Sales de la reunión si estás en una.", "comunicacion", Careful);
        A("discord.exe", "Discord", "Chat y llamadas.",
            "Se corta la llamada si estás en una.", "comunicacion", Careful);
        A("whatsapp.exe", "WhatsApp", "Mensajes de WhatsApp en la computadora.",
            "Dejas de recibir mensajes aquí (en el celular siguen llegando).", "comunicacion", Safe);
        // A second image name for the same program gets its own key with identical texts. Since
        // keys are matched whole, one name never covers the other.
        A("whatsapp.root.exe", "WhatsApp", "Mensajes de WhatsApp en la computadora.",
            "Dejas de recibir mensajes aquí (en el celular siguen llegando).", "comunicacion", Safe);
        A("telegram.exe", "Telegram", "Mensajes de Telegram.",
            "Dejas de recibir mensajes aquí.", "comunicacion", Safe);

        // Acceso remoto: lo que deja entrar a este equipo desde afuera.
        A("remoting_host.exe", "Escritorio remoto de Chrome",
            "Deja que entres a este equipo desde otro lugar.",
            "Si alguien (o tú) está conectado de lejos, se corta.", "remoto", Careful);
        A("remoting_network.exe", "Escritorio remoto de Chrome (red)",
            "Parte del escritorio remoto de Chrome.", "Se puede cortar el acceso remoto.", "remoto", Careful);
        A("anydesk.exe", "AnyDesk", "Acceso remoto a este equipo.",
            "Se corta el acceso remoto.", "remoto", Careful);
        A("teamviewer.exe", "TeamViewer", "Acceso remoto a este equipo.",
            "Se corta el acceso remoto.", "remoto", Careful);
        A("tailscaled.exe", "Tailscale",
            "Red privada que conecta tus equipos y servidores.",
            "Se cortan las conexiones a tus servidores por Tailscale.", "remoto", Careful);
        // Safe, while the network process above is Careful, because its text says the network
        // keeps running without the icon.
        A("tailscale-ipn.exe", "Tailscale (ícono)", "El ícono de Tailscale al lado del reloj.",
            "Desaparece el ícono; la red sigue si el servicio está corriendo.", "remoto", Safe);

        // Servidores locales: si algo depende de ellos, se cae hasta que vuelvan a arrancar.
        A("sqlservr.exe", "SQL Server",
            "Base de datos de Microsoft. Algún programa del equipo guarda sus datos ahí.",
            "Los programas que usan esa base dejan de funcionar hasta que vuelva a arrancar.", "servidor", Careful);
        A("postgres.exe", "PostgreSQL",
            "Base de datos. Algún programa del equipo guarda sus datos ahí.",
            "Los programas que usan esa base dejan de funcionar hasta que vuelva a arrancar.", "servidor", Careful);
        A("mysqld.exe", "MySQL",
            "Base de datos. Algún programa del equipo guarda sus datos ahí.",
            "Los programas que usan esa base dejan de funcionar hasta que vuelva a arrancar.", "servidor", Careful);
        A("nginx.exe", "nginx", "Servidor de páginas web.",
            "Las páginas que sirve dejan de abrir.", "servidor", Careful);
        A("httpd.exe", "Apache", "Servidor de páginas web.",
            "Las páginas que sirve dejan de abrir.", "servidor", Careful);
        // Filed under desarrollo with a Safe label, because its text says only the answer being
        // generated is lost.
        A("ollama.exe", "Ollama",
            "Corre modelos de inteligencia artificial en este equipo. Gasta mucha memoria mientras responde.",
            "Se corta la respuesta que esté generando.", "desarrollo", Safe);

        // Multimedia.
        A("spotify.exe", "Spotify", "Música.", "Se para la música.", "multimedia", Safe);
        A("vlc.exe", "VLC", "Reproductor de video y música.", "Se para lo que estés viendo.", "multimedia", Safe);
        A("steam.exe", "Steam", "Tienda y biblioteca de juegos.",
            "Se pausan las descargas de juegos.", "multimedia", Safe);
        A("steamwebhelper.exe", "Steam (ventana)", "La ventana de Steam.",
            "Se cierra la ventana de Steam.", "multimedia", Safe);

        // Each entry built with Protected also appears in NeverClose, but the two are kept in step
        // by hand. NeverClose also holds msmpengcp.exe, which has no entry, so Lookup finds
        // nothing for it while the set still lists it. Adding an entry through W does not put its
        // name in NeverClose.
        return d;
    }

    /// <summary>
    /// Procesos que nunca se cierran desde el monitor: cerrarlos tira Windows, deja el equipo
    /// sin protección o rompe este antivirus. System y Registry no son procesos reales, pero
    /// aparecen en la lista de procesos, así que también están aquí.
    /// </summary>
    public static readonly IReadOnlySet<string> NeverClose =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system", "registry", "memory compression", "secure system",
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe",
            "lsass.exe", "lsaiso.exe", "svchost.exe", "fontdrvhost.exe", "dwm.exe",
            "explorer.exe", "msmpeng.exe",
            // La app y el servicio de este antivirus.
            "fortress.service.exe", "fortress360.exe",
            "lsm.exe", "spoolsv.exe", "audiodg.exe", "sihost.exe",
            "ctfmon.exe", "msmpengcp.exe", "nissrv.exe",
            "mpdefendercoreservice.exe", "securityhealthservice.exe",
            "smartscreen.exe", "trustedinstaller.exe", "tiworker.exe",
            "vmcompute.exe", "vmms.exe"
        };

    // Script and language runtimes: processes that run code written by someone else.
    public static readonly IReadOnlySet<string> ScriptHosts =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell.exe", "pwsh.exe", "cmd.exe", "python.exe", "pythonw.exe", "py.exe",
            "node.exe", "wscript.exe", "cscript.exe", "bash.exe", "sh.exe", "java.exe", "javaw.exe",
            "ruby.exe", "perl.exe", "php.exe", "deno.exe", "bun.exe", "dart.exe"
        };

    // Built once, on first use of the class.
    private static readonly Dictionary<string, CatalogEntry> Known = Build();
}
