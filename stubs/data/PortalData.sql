-- Sample data for the portal database: company PD01 (appSettings CompID) with one STH hotel and one AXR hotel.
INSERT INTO YYINTM0100 (COMPANY_ID,COMPANY_NM,WIN_PROP_ID,CM_HOTEL_ID,CM_ID,SR_N,DB_N,US_ID,US_PS,A_IND) VALUES
    ('PD01','Sea Breeze Resort','H001','STH01','STH','127.0.0.1,1433','HOTELS','sa','hotel',1),
    ('PD01','Hill Top Inn','H002','AXR01','AXR','127.0.0.1,1433','HOTELS','sa','hotel',1);
