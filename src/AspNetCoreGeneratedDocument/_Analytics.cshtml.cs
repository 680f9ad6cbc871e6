/*
 * Renders the analytics part of a public event ticket page: a consent dialog, a preferences button
 * and an inline script that feeds a page-wide dataLayer and, when a valid Google Tag Manager
 * container or Google Analytics 4 measurement id is set, loads that provider's script.
 * ExecuteAsync first validates the configured id and widens the page's Content-Security-Policy
 * only when one is valid. It then builds a config object and writes the dialog markup. The script
 * body is captured inside a script tag helper scope, with the config serialized as the argument of
 * the script's outer function. From do-not-track, stored consent and settings, the script decides
 * at load time whether events are sent, queued or dropped, and it exposes window.talleToAnalytics
 * for other page scripts.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using BTCPayServer.Abstractions.TagHelpers;
    using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
    using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
    using BTCPayServer.Security;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    [RazorCompiledItemMetadata("Identifier", "/Views/EventTickets/Public/_Analytics.cshtml")]
    internal sealed class Views_EventTickets_Public__Analytics : RazorPage<EventTicketAnalyticsContext>
    {
        /// <summary>
        /// Holds the script tag helper context from Begin, at the start of the script block, until
        /// End after its output is written.
        /// </summary>
        private TagHelperExecutionContext __tagHelperExecutionContext;
        private TagHelperScopeManager __backed__tagHelperScopeManager;
        private CSPInlineScriptTagHelper __BTCPayServer_Abstractions_TagHelpers_CSPInlineScriptTagHelper;
        /// <summary>
        /// Runs the tag helpers that have been added to the current execution context.
        /// </summary>
        private readonly TagHelperRunner __tagHelperRunner = new TagHelperRunner();

        /// <summary>
        /// Created on first access, so a render that never opens a tag helper scope allocates none;
        /// the two callbacks let it start and end buffered writing scopes on this page.
        /// </summary>
        private TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }

        /// <summary>
        /// Policy for the current response; ExecuteAsync adds the Google sources to it only when
        /// the provider id is valid.
        /// </summary>
        [RazorInject]
        public ContentSecurityPolicies Csp { get; private set; }

        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Html.Raw writes the JSON-serialized values straight into the script without HTML
        /// encoding.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<EventTicketAnalyticsContext> Html { get; private set; }

        /// <summary>
        /// Runs once per render: settles the provider from settings, adjusts the policy, writes the
        /// styles and dialog markup, and then writes the inline script through the tag helper.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Trimmed and upper-cased before matching, so " gtm-ab12 " becomes "GTM-AB12" and
            // passes the pattern; a null setting stays null.
            var analyticsMeasurementId = Model.Settings.GoogleAnalyticsMeasurementId?.Trim().ToUpperInvariant();
            var googleTagManagerContainerId = Model.Settings.GoogleTagManagerContainerId?.Trim().ToUpperInvariant();
            // A provider counts only when the chosen kind and its own id agree: GoogleAnalytics
            // with "g-x1y2" gives "ga4", but GoogleTagManager with only a measurement id set
            // matches against "" and gives "disabled". Any other provider value also falls to
            // "disabled".
            var analyticsConfigured = Model.Settings.AnalyticsProvider switch
            {
                AnalyticsProvider.GoogleTagManager when Regex.IsMatch(googleTagManagerContainerId ?? "", @"^GTM-[A-Z0-9]+$") => "gtm",
                AnalyticsProvider.GoogleAnalytics when Regex.IsMatch(analyticsMeasurementId ?? "", @"^G-[A-Z0-9]+$") => "ga4",
                _ => "disabled"
            };
            // Picks the id that belongs to the chosen provider; it is null when disabled, and the
            // script treats a null id as no provider.
            var analyticsId = analyticsConfigured == "gtm" ? googleTagManagerContainerId : analyticsConfigured == "ga4" ? analyticsMeasurementId : null;
            // Only an enabled provider opens script-src and connect-src to the listed sources, so
            // disabled pages keep the stricter policy.
            if (analyticsConfigured != "disabled")
            {
                foreach (var source in TicketAnalytics.GoogleScriptSources)
                    Csp.Add("script-src", source);
                foreach (var source in TicketAnalytics.GoogleConnectSources)
                    Csp.Add("connect-src", source);
            }
            // Only these fields reach the browser; the property names are the keys the script
            // reads, such as config.provider and config.storeId.
            var config = new
            {
                provider = analyticsConfigured,
                providerId = analyticsId,
                requireConsent = Model.Settings.RequireAnalyticsConsent,
                respectDoNotTrack = Model.Settings.RespectDoNotTrack,
                storeId = Model.StoreId,
                pageType = Model.PageType,
                eventId = Model.EventId,
                eventSlug = Model.EventSlug
            };

            // The dialog starts with the hidden attribute and only the script reveals it, so
            // nothing shows if the script never runs. The styles read page CSS variables with
            // fallback colours.
            WriteLiteral("<style>\n    .et-analytics-consent{position:fixed;z-index:10000;left:20px;right:20px;bottom:20px;max-width:680px;margin:auto;padding:18px;border:1px solid var(--et-border,#e4e7ec);border-radius:16px;background:var(--et-surface,#fff);color:var(--et-text,#101828);box-shadow:0 20px 60px rgba(16,24,40,.2)}\n    .et-analytics-consent[hidden],.et-analytics-preferences[hidden]{display:none!important}.et-analytics-consent strong{display:block;margin-bottom:4px}.et-analytics-consent p{margin:0;color:var(--et-muted,#667085);font-size:.88rem}.et-analytics-consent p a{font-weight:750}.et-analytics-actions{display:flex;flex-wrap:wrap;gap:9px;margin-top:14px}.et-analytics-actions button{min-height:42px;border-radius:9px;padding:9px 15px;font:inherit;font-weight:800;cursor:pointer}.et-analytics-accept{border:1px solid var(--et-accent,#155eef);background:var(--et-accent,#155eef);color:var(--et-accent-text,#fff)}.et-analytics-decline{border:1px solid var(--et-border,#e4e7ec);background:var(--et-surface,#fff);color:var(--et-text,#101828)}\n    .et-analytics-preferences{position:fixed;z-index:9999;left:16px;bottom:16px;border:1px solid var(--et-border,#e4e7ec);border-radius:999px;padding:8px 12px;background:var(--et-surface,#fff);color:var(--et-muted,#667085);box-shadow:0 8px 24px rgba(16,24,40,.12);font:700 .75rem/1.2 var(--et-font,system-ui,sans-serif);cursor:pointer}\n    @media(max-width:620px){.et-analytics-consent{left:12px;right:12px;bottom:12px}.et-analytics-actions button{width:100%}}\n</style>\n<div class=\"et-analytics-consent\" data-et-analytics-consent role=\"dialog\" aria-modal=\"true\" aria-labelledby=\"et-analytics-title\" aria-describedby=\"et-analytics-description\" tabindex=\"-1\" hidden>\n    <strong id=\"et-analytics-title\">Analytics preferences</strong>\n    <p id=\"et-analytics-description\">Help us understand how this ticket shop is used. TalleTo analytics events never include names, email addresses, phone numbers, attendee details, payment addresses, or access tokens.");
            // The privacy link is added only when the URL is set and not blank, and it opens in a
            // new tab without opener access.
            if (!string.IsNullOrWhiteSpace(Model.Settings.PrivacyUrl))
            {
                WriteLiteral(" <a");
                // The URL from settings is written as a non-literal attribute value, so the page
                // writer encodes it.
                BeginWriteAttribute("href", " href=\"", 3382, "\"", 3415, 1);
                WriteAttributeValue("", 3389, Model.Settings.PrivacyUrl, 3389, 26, false);
                EndWriteAttribute();
                WriteLiteral(" target=\"_blank\" rel=\"noopener noreferrer\">Privacy policy</a>");
            }
            // The buttons carry the data attributes the script looks up. The preferences button
            // also starts hidden and is shown only after the dialog closes while consent is
            // required.
            WriteLiteral("</p>\n    <div class=\"et-analytics-actions\"><button class=\"et-analytics-accept\" type=\"button\" data-et-analytics-accept>Allow analytics</button><button class=\"et-analytics-decline\" type=\"button\" data-et-analytics-decline>Only necessary</button></div>\n</div>\n<button class=\"et-analytics-preferences\" type=\"button\" data-et-analytics-preferences hidden>Analytics preferences</button>\n");
            // Opens a script tag helper scope; the lambda writes the script body into a buffer,
            // which becomes the element's content unless the helper sets its own.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", TagMode.StartTagAndEndTag, "57b1fef82153a65c63bc2ce45114dbf5561339ba30609410da89be2cc749685c9000", () =>
            {
                // The script is one function called with the config object. It shares
                // window.dataLayer with any script already on the page and creates it if missing.
                // The nonce of the first element carrying one is copied onto the provider script
                // it injects. Paths keep only the pathname, with order ids masked:
                // /events/spring/checkout/ab12 becomes /events/spring/checkout/:order_id, and a
                // path not starting with / becomes /. The referrer keeps origin and masked path,
                // so query strings and fragments are not reported; an unparsable referrer becomes
                // empty.
                WriteLiteral("""

((config)=>{
    'use strict';

    const root=window;
    const layer=root.dataLayer=root.dataLayer||[];
    const providerConfigured=config.provider!=='disabled'&&Boolean(config.providerId);
    const nonce=document.querySelector('[nonce]')?.nonce||'';
    const sanitizePagePath=value=>{
        const path=typeof value==='string'&&value.startsWith('/')?value:'/';
        return path
            .replace(/(\/events\/[^/]+\/checkout\/)[^/]+/gi,'$1:order_id')
            .replace(/(\/events\/order\/)[^/]+/gi,'$1:order_id');
    };
    const safePath=sanitizePagePath(location.pathname);
    const safeLocation=location.origin+safePath;
    const safeReferrer=(()=>{
        if(!document.referrer)return'';
        try{const value=new URL(document.referrer);return value.origin+sanitizePagePath(value.pathname)}catch{return''}
    })();
    const talleto=Object.freeze({plugin:'event_tickets',store_id:config.storeId,schema_version:'1'});
    const context=Object.freeze({page_type:config.pageType,event_id:config.eventId||undefined,event_slug:config.eventSlug||undefined,page_location:safeLocation,page_path:safePath,page_referrer:safeReferrer||undefined});
    const consentGrantedEvent=
""");
                // Serialized as a JSON string so it lands in the script as a quoted literal;
                // window dispatches a custom event of this name after Allow analytics is clicked.
                // Allow saves granted in localStorage per store and enables collection. Only
                // necessary saves denied, clears the queue and, if a provider script had already
                // started, reloads so the page starts without it. Escape closes the dialog without
                // saving a choice, and Tab keeps focus cycling inside it.
                Write(Html.Raw(JsonSerializer.Serialize("talleto:analytics-consent-granted")));
                // When collection is allowed, events go to dataLayer, and for ga4 with its script
                // active also straight through gtag. While consent is pending they queue, up to
                // 100 with the oldest dropped; otherwise they are discarded and false is returned.
                // Payloads keep only ecommerce: listed text fields lose control characters and are
                // cut to 160 characters, non-finite numbers become 0, with at most 100 items and
                // quantity at least 1. trackOnce records a key in session or local storage; ids
                // other than mpt_ plus 64 hex digits are hashed to opaque_ plus 8 hex digits, and
                // flushing skips keys already recorded.
                WriteLiteral("""
;
    const consentKey=`talleto:analytics:consent:v1:event_tickets:${config.storeId}`;
    const oncePrefix=`talleto:analytics:once:v1:event_tickets:${config.storeId}`;
    const consent=document.querySelector('[data-et-analytics-consent]');
    const preferences=document.querySelector('[data-et-analytics-preferences]');
    const accept=document.querySelector('[data-et-analytics-accept]');
    const decline=document.querySelector('[data-et-analytics-decline]');
    const dnt=config.respectDoNotTrack&&(
        navigator.doNotTrack==='1'||
        navigator.doNotTrack==='yes'||
        navigator.msDoNotTrack==='1'||
        root.doNotTrack==='1'||
        root.doNotTrack==='yes'
    );
    const storage={get:(kind,key)=>{try{return (kind==='session'?sessionStorage:localStorage).getItem(key)}catch{return null}},set:(kind,key,value)=>{try{(kind==='session'?sessionStorage:localStorage).setItem(key,value)}catch{}}};
    let consentChoice=storage.get('local',consentKey);
    let collectionAllowed=!providerConfigured&&!dnt;
    let externalActive=false;
    let externalStarted=false;
    let pageViewSent=false;
    let contextSent=false;
    let lastFocused=null;
    const queuedEvents=[];
    const queuedOnceKeys=new Set();
    const emittedOnceKeys=new Set();
    const maxQueuedEvents=100;

    const gtag=root.gtag=root.gtag||function(){layer.push(arguments)};
    const consentUpdate=granted=>gtag('consent','update',{analytics_storage:granted?'granted':'denied',ad_storage:'denied',ad_user_data:'denied',ad_personalization:'denied',functionality_storage:'granted',security_storage:'granted'});
    if(providerConfigured)gtag('consent','default',{analytics_storage:!dnt&&(!config.requireConsent||consentChoice==='granted')?'granted':'denied',ad_storage:'denied',ad_user_data:'denied',ad_personalization:'denied',functionality_storage:'granted',security_storage:'granted',wait_for_update:500});

    const finiteNumber=value=>{const number=Number(value);return Number.isFinite(number)?number:0};
    const safeText=(value,maxLength=160)=>typeof value==='string'?value.replace(/[\u0000-\u001f\u007f]/g,'').trim().slice(0,maxLength):'';
    const copyPublicText=(target,source,key,maxLength=160)=>{const value=safeText(source?.[key],maxLength);if(value)target[key]=value};
    const sanitizeItem=value=>{
        const source=value&&typeof value==='object'?value:{};
        const item={};
        for(const key of ['item_id','item_name','item_variant','ticket_type_id','item_category','item_list_id','item_list_name'])copyPublicText(item,source,key);
        item.price=finiteNumber(source.price);
        if(source.discount!==undefined)item.discount=finiteNumber(source.discount);
        item.quantity=Math.max(1,Math.trunc(finiteNumber(source.quantity)||1));
        return item;
    };
    const sanitizeEcommerce=value=>{
        const source=value&&typeof value==='object'?value:{};
        const ecommerce={};
        const currency=safeText(source.currency,12).toUpperCase();
        if(/^[A-Z0-9]{2,12}$/.test(currency))ecommerce.currency=currency;
        if(source.value!==undefined)ecommerce.value=finiteNumber(source.value);
        for(const key of ['coupon','payment_type','item_list_id','item_list_name'])copyPublicText(ecommerce,source,key);
        const transactionId=safeText(source.transaction_id,80).toLowerCase();
        if(/^mpt_[a-f0-9]{64}$/.test(transactionId))ecommerce.transaction_id=transactionId;
        ecommerce.items=Array.isArray(source.items)?source.items.slice(0,100).map(sanitizeItem):[];
        return ecommerce;
    };
    const sanitizePayload=payload=>({ecommerce:sanitizeEcommerce(payload&&typeof payload==='object'?payload.ecommerce:null)});
    const safeEventName=name=>typeof name==='string'&&/^[a-z][a-z0-9_]{0,63}$/.test(name)?name:'';
    const opaqueOnceId=value=>{
        const source=String(value??'');
        if(/^mpt_[a-f0-9]{64}$/i.test(source))return source.toLowerCase();
        let hash=2166136261;
        for(let index=0;index<source.length;index++){hash^=source.charCodeAt(index);hash=Math.imul(hash,16777619)}
        return `opaque_${(hash>>>0).toString(16).padStart(8,'0')}`;
    };
    const onceKey=(name,uniqueId)=>`${oncePrefix}:${name}:${opaqueOnceId(uniqueId)}`;
    const hasEmitted=key=>emittedOnceKeys.has(key.value)||storage.get(key.kind,key.value)==='1';
    const markEmitted=key=>{emittedOnceKeys.add(key.value);storage.set(key.kind,key.value,'1')};
    const consentPending=()=>providerConfigured&&!dnt&&config.requireConsent&&consentChoice!=='granted'&&consentChoice!=='denied';

    const directPayload=payload=>{const ecommerce=payload?.ecommerce||{};return {...ecommerce,talleto_plugin:talleto.plugin,talleto_store_id:talleto.store_id,talleto_schema_version:talleto.schema_version,page_type:context.page_type,event_public_id:context.event_id,page_location:safeLocation,page_path:safePath,page_referrer:safeReferrer||undefined}};
    const sendDirect=(name,payload)=>gtag('event',name,directPayload(payload));
    const sendSafePageView=()=>{if(config.provider!=='ga4'||pageViewSent)return;pageViewSent=true;gtag('event','page_view',{page_title:document.title,page_location:safeLocation,page_path:safePath,page_referrer:safeReferrer||undefined,talleto_plugin:talleto.plugin,talleto_store_id:talleto.store_id,talleto_schema_version:talleto.schema_version,page_type:context.page_type,event_public_id:context.event_id})};
    const pushContext=()=>{if(contextSent)return;contextSent=true;layer.push({event:'page_context',talleto,...context});if(config.provider!=='ga4')layer.push({event:'page_view',talleto,...context,page_title:document.title})};
    const loadExternal=()=>{
        if(!providerConfigured)return;
        if(externalStarted){externalActive=true;consentUpdate(true);return}
        externalStarted=true;
        externalActive=true;
        consentUpdate(true);
        if(config.provider==='gtm'){
            layer.push({'gtm.start':Date.now(),event:'gtm.js'});
            const script=document.createElement('script');
            script.async=true;
            script.src=`https://www.googletagmanager.com/gtm.js?id=${encodeURIComponent(config.providerId)}`;
            if(nonce)script.nonce=nonce;
            document.head.appendChild(script);
        }else{
            const script=document.createElement('script');
            script.async=true;
            script.src=`https://www.googletagmanager.com/gtag/js?id=${encodeURIComponent(config.providerId)}`;
            if(nonce)script.nonce=nonce;
            document.head.appendChild(script);
            gtag('js',new Date());
            gtag('config',config.providerId,{send_page_view:false,allow_google_signals:false,allow_ad_personalization_signals:false});
            sendSafePageView();
        }
    };
    const emit=(name,payload)=>{layer.push({ecommerce:null});layer.push({event:name,talleto,...context,...payload});if(config.provider==='ga4'&&externalActive)sendDirect(name,payload);return true};
    const enqueue=(name,payload,key=null)=>{
        if(!consentPending())return false;
        if(key&&queuedOnceKeys.has(key.value))return false;
        if(queuedEvents.length>=maxQueuedEvents){const removed=queuedEvents.shift();if(removed?.key)queuedOnceKeys.delete(removed.key.value)}
        queuedEvents.push({name,payload,key});
        if(key)queuedOnceKeys.add(key.value);
        return true;
    };
    const flushQueue=()=>{
        if(!collectionAllowed||queuedEvents.length===0)return;
        const pending=queuedEvents.splice(0,queuedEvents.length);
        queuedOnceKeys.clear();
        for(const item of pending){
            if(item.key&&hasEmitted(item.key))continue;
            if(item.key)markEmitted(item.key);
            emit(item.name,item.payload);
        }
    };
    const clearQueue=()=>{queuedEvents.splice(0,queuedEvents.length);queuedOnceKeys.clear()};
    const track=(name,payload={})=>{
        const eventName=safeEventName(name);
        if(!eventName)return false;
        const safePayload=sanitizePayload(payload);
        if(collectionAllowed)return emit(eventName,safePayload);
        return enqueue(eventName,safePayload);
    };
    const trackOnce=(name,uniqueId,payload={},kind='session')=>{
        const eventName=safeEventName(name);
        if(!eventName)return false;
        if(uniqueId===undefined||uniqueId===null||uniqueId==='')return track(eventName,payload);
        const key={kind:kind==='local'?'local':'session',value:onceKey(eventName,uniqueId)};
        if(hasEmitted(key))return false;
        const safePayload=sanitizePayload(payload);
        if(collectionAllowed){markEmitted(key);return emit(eventName,safePayload)}
        return enqueue(eventName,safePayload,key);
    };
    const purchaseOnce=(transactionId,payload)=>trackOnce('purchase',transactionId,payload,'local');
    const enableCollection=()=>{collectionAllowed=true;consentUpdate(true);gtag('set',{page_location:safeLocation,page_path:safePath,page_referrer:safeReferrer||undefined});pushContext();loadExternal();flushQueue()};

    const focusableElements=()=>[...consent.querySelectorAll('a[href],button:not([disabled]),input:not([disabled]),select:not([disabled]),textarea:not([disabled]),[tabindex]:not([tabindex="-1"])')].filter(element=>!element.hidden&&element.getClientRects().length>0);
    const restoreFocus=()=>{
        const target=lastFocused instanceof HTMLElement&&lastFocused.isConnected&&lastFocused!==document.body&&lastFocused!==document.documentElement?lastFocused:preferences;
        lastFocused=null;
        setTimeout(()=>target?.focus(),0);
    };
    const showConsent=trigger=>{
        if(!providerConfigured||!config.requireConsent||dnt)return;
        if(consent.hidden){lastFocused=trigger instanceof HTMLElement?trigger:document.activeElement instanceof HTMLElement?document.activeElement:null}
        consent.hidden=false;
        preferences.hidden=true;
        setTimeout(()=>{const first=focusableElements()[0];(first||consent).focus()},0);
    };
    const hideConsent=(shouldRestore=false)=>{
        consent.hidden=true;
        preferences.hidden=!providerConfigured||!config.requireConsent||dnt;
        if(shouldRestore)restoreFocus();
    };
    const saveChoice=value=>{consentChoice=value;storage.set('local',consentKey,value)};

    accept.addEventListener('click',()=>{
        saveChoice('granted');
        hideConsent(true);
        enableCollection();
        dispatchEvent(new CustomEvent(consentGrantedEvent));
    });
    decline.addEventListener('click',()=>{
        const reloadWithoutProvider=externalStarted;
        saveChoice('denied');
        collectionAllowed=false;
        externalActive=false;
        clearQueue();
        consentUpdate(false);
        hideConsent(true);
        if(reloadWithoutProvider)location.reload();
    });
    preferences.addEventListener('click',()=>showConsent(preferences));
    consent.addEventListener('keydown',event=>{
        if(event.key==='Escape'){
            event.preventDefault();
            event.stopPropagation();
            hideConsent(true);
            return;
        }
        if(event.key!=='Tab')return;
        const focusable=focusableElements();
        if(focusable.length===0){event.preventDefault();consent.focus();return}
        const first=focusable[0],last=focusable[focusable.length-1];
        if(event.shiftKey&&document.activeElement===first){event.preventDefault();last.focus()}
        else if(!event.shiftKey&&document.activeElement===last){event.preventDefault();first.focus()}
    });

    root.talleToAnalytics=Object.freeze({track,trackOnce,purchaseOnce,openConsent:()=>showConsent(document.activeElement),isCollecting:()=>collectionAllowed,context:talleto});
    if(!providerConfigured){hideConsent();if(!dnt){collectionAllowed=true;pushContext()}return}
    if(dnt){collectionAllowed=false;clearQueue();consentUpdate(false);consent.hidden=true;preferences.hidden=true;return}
    if(!config.requireConsent||consentChoice==='granted'){hideConsent();enableCollection()}
    else if(consentChoice==='denied'){collectionAllowed=false;consentUpdate(false);hideConsent()}
    else{collectionAllowed=false;showConsent()}
})(
""");
                // The config object becomes the JSON argument of that function. At startup the
                // script then picks one path. With no provider it hides the dialog and collects
                // unless do-not-track applies (counted only when respectDoNotTrack is set); under
                // do-not-track it blocks everything. When consent isn't required or was granted
                // earlier it enables collection and loads the provider, and after a stored denial
                // it stays off. Otherwise it opens the dialog and queues events until a choice is
                // made.
                Write(Html.Raw(JsonSerializer.Serialize(config)));
                WriteLiteral(");\n");
                // The body only writes synchronously into the buffer, so a completed task is
                // returned.
                return Task.CompletedTask;
            });
            // The inline script helper is created through the page, so its injected properties are
            // supplied, and is then attached to this script element's context.
            __BTCPayServer_Abstractions_TagHelpers_CSPInlineScriptTagHelper = CreateTagHelper<CSPInlineScriptTagHelper>();
            __tagHelperExecutionContext.Add(__BTCPayServer_Abstractions_TagHelpers_CSPInlineScriptTagHelper);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When the helper left the content unchanged, the buffered body from the lambda is run
            // and used as the element's content.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished script element into the page.
            Write(__tagHelperExecutionContext.Output);
            // Ends the scope and returns the enclosing context, if there is one.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
        }
    }
}
