-- Property database of the STM hotel H200, with two channel-manager logins (hotel codes STM200
-- and STM201).
INSERT INTO YYINTM0105 (COMPANY_ID, INT_HOTEL_ID, CM_ID, G_USR, G_PWD, A_ID, OFF_STATUS, RES_IND)
VALUES ('P200', 'H200', 'STM', 'stm-user', 'stm-secret', 'STM200', NULL, 1);
INSERT INTO YYINTM0105 (COMPANY_ID, INT_HOTEL_ID, CM_ID, G_USR, G_PWD, A_ID, OFF_STATUS, RES_IND)
VALUES ('P200', 'H200', 'STM', 'stm-user2', 'stm-secret2', 'STM201', NULL, 1);
INSERT INTO YYINTM0102 (COMPANY_ID, INT_HOTEL_ID, CM_ID, I_METH, I_URL, A_IND)
VALUES ('P200', 'H200', 'STM', 'RS', 'http://127.0.0.1:18080/stm/', 1);
